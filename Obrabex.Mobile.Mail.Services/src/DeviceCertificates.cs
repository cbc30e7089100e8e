using System.Security.Cryptography.X509Certificates;

namespace Obrabex.Mobile.Mail.Services
{
    /// <summary>
    /// Holds the instance of Device Certificates
    /// </summary>
    public class DeviceCertificates
    {
        /// <summary>
        /// Constructor that sets the User and ESI certificates
        /// </summary>
        /// <param name="userCertificate"></param>
        /// <param name="esiCertificate"></param>
        public DeviceCertificates(X509Certificate2 userCertificate, X509Certificate2 esiCertificate)
        {
            UserCertificate = userCertificate;
            EsiCertificate = esiCertificate;
        }

        /// <summary>
        /// Gets the Users Certificate
        /// </summary>
        public X509Certificate2 UserCertificate { get; }

        /// <summary>
        /// Gets the ESI Certificate
        /// </summary>
        public X509Certificate2 EsiCertificate { get; }
    }
}
