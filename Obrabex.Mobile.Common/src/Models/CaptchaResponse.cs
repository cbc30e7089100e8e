/*
 * Mutable cookie-and-answer pair for a captcha reply; the empty constructor leaves both null until
 * the setters are used.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class CaptchaResponse
    {
        public CaptchaResponse()
        {
        }

        public CaptchaResponse(string cookie, string answer)
        {
            Cookie = cookie;
            Answer = answer;
        }

        public string Cookie { get; set; }
        public string Answer { get; set; }
    }
}
