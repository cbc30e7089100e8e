/*
 * Reports a change count and whether gateway requests are pending.
 */
namespace Obrabex.Mobile.Mail.Common.Models
{
    public class GetChangesResponse
    {
        public int Count { get; set; }

        public bool HasGatewayRequests { get; set; }

        /// <summary>
        /// Each read returns a new instance, so a caller changing it does not affect others.
        /// </summary>
        public static GetChangesResponse Empty
        {
            get { return new GetChangesResponse { Count = 0, HasGatewayRequests = false } ; }
        }
    }
}
