/*
 * Password rules: a user note, constraints, how many security questions to ask, and the list of
 * questions.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class EsiPasswordPolicy
    {
        public string UserNote { get; set; }
        public EsiPasswordConstraint[] PasswordConstraints { get; set; }
        public int NumberOfQuestionsToAsk { get; set; }
        public string[] SecurityQuestions { get; set; }
    }
}
