/*
 * Immutable data for an access-denied page: a media id, a message and additional info, and whether
 * the page may offer to request access.
 */
namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class AccessDeniedNavigationInfo
    {
        public AccessDeniedNavigationInfo(string mediaId, string message, string additionalInfo, bool allowRequestAccess)
        {
            MediaId = mediaId;
            Message = message;
            AdditionalInfo = additionalInfo;
            AllowRequestAccess = allowRequestAccess;
        }

        public string MediaId { get; }

        public string Message { get; }

        public string AdditionalInfo { get; }

        public bool AllowRequestAccess { get; }
    }
}
