/*
 * Numbers the upload transports. UploadLocation.GetProtocol and GetScheme convert between these
 * values and lowercase URI schemes, and each Description gives a readable label.
 */
using System.ComponentModel;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    public enum UploadProtocol
    {
        Unknown = 0,
        [Description("Standard FTP")]
        Ftp = 1,
        [Description("FTP over SSH")]
        Sftp = 2,
        [Description("FTPS - FTP over implicit TLS/SSL")]
        Ftps = 3,
        [Description("FTPES - FTP over explicit TLS/SSL")]
        Ftpes = 4,
        [Description("HTTP web server")]
        Http = 5,
        [Description("HTTPS web server")]
        Https = 6,
        [Description("Multipart web server")]
        Multipart = 7,
    }
}
