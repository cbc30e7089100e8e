/*
 * What is needed to register a prepared package with the server after it has been sent: the
 * package key and the encoded package details.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class RegistrationInfo
    {
        public byte[] Key { get; set; }
        public byte[] EncodedPackageInfo { get; set; }
    }
}
