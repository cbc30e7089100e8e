/*
 * The signed-in Microsoft account: user name and the identity provider it belongs to.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class MSALUserDetails
    {
        public string Username { get; set; }
        public string Provider { get; set; }
    }
}
