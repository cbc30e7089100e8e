/*
 * Captcha image bytes with the cookie and description that go with them.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class EsiCaptcha
    {
        public byte[] ImageBytes { get; set; }
        public string Cookie { get; set; }
        public string Description { get; set; }
    }
}
