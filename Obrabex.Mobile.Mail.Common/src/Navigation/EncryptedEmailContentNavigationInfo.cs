using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Read a secure package opened from outside the mailbox (a file or a reader link).
    /// </summary>
    public class EncryptedEmailContentNavigationInfo : EmailContentNavigationInfo
    {
        public EncryptedEmailContentNavigationInfo(OpenContainerStartupHint hint)
            : this(new ExternalPackageMessage(hint.ContainerPath), hint)
        {
        }

        private EncryptedEmailContentNavigationInfo(ExternalPackageMessage message, OpenContainerStartupHint hint)
            : base(null, message.Id, true)
        {
            Message = message;
            Hint = hint;
            MarkAsRead = true;
        }

        public ExternalPackageMessage Message { get; }

        public OpenContainerStartupHint Hint { get; }
    }
}
