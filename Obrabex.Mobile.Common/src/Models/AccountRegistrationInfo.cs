/*
 * Plain settable container for a new account's name, e-mail, password, chosen security questions
 * and captcha answer.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class AccountRegistrationInfo
    {
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public SecurityQuestion[] SecurityQuestions { get; set; }
        public CaptchaResponse Captcha { get; set; }
    }
}
