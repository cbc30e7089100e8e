// Stand-in for the ESI server's TLS set-up: its own CA (kept in a folder, exported as esi-ca.crt for the trust
// store), a certificate for localhost whose CRL distribution point is this server over http, and that CRL.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EsiServer
{
    static class Certificates
    {
        public const string CaFileName = "esi-ca.crt";

        /// <summary>The CA kept in the folder (esi-ca.pfx), made on first use, with its certificate in PEM beside it.</summary>
        public static X509Certificate2 LoadOrCreateCa(string folder)
        {
            Directory.CreateDirectory(folder);
            var pfx = Path.Combine(folder, "esi-ca.pfx");
            if (File.Exists(pfx))
                return X509CertificateLoader.LoadPkcs12FromFile(pfx, null, X509KeyStorageFlags.Exportable);

            using (var rsa = RSA.Create(2048))
            {
                // a name of its own, so that no CRL cached for an earlier CA is taken for this one's
                var request = new CertificateRequest("CN=ESI Local CA " + Guid.NewGuid().ToString("N").Substring(0, 8), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
                var ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
                File.WriteAllBytes(pfx, ca.Export(X509ContentType.Pfx));
                File.WriteAllText(Path.Combine(folder, CaFileName), ca.ExportCertificatePem() + "\n");
                return X509CertificateLoader.LoadPkcs12(ca.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            }
        }

        public static string CrlPath(X509Certificate2 ca) => "/crl/" + ca.Thumbprint + ".crl";

        /// <summary>A certificate for localhost issued by the CA; its revocation list is served over http on crlPort.</summary>
        public static X509Certificate2 CreateServerCertificate(X509Certificate2 ca, int crlPort)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(System.Net.IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
                request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(
                    new[] { "http://localhost:" + crlPort + CrlPath(ca) }));
                var serial = new byte[16];
                RandomNumberGenerator.Fill(serial);
                serial[0] &= 0x7f;
                using (var issued = request.Create(ca, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(90), serial))
                using (var withKey = issued.CopyWithPrivateKey(rsa))
                    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
            }
        }

        /// <summary>The CA's revocation list: nothing revoked, valid for a week.</summary>
        public static byte[] BuildCrl(X509Certificate2 ca) =>
            new CertificateRevocationListBuilder().Build(ca, new System.Numerics.BigInteger(DateTime.UtcNow.Ticks), DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1, DateTimeOffset.UtcNow.AddMinutes(-5));
    }
}
