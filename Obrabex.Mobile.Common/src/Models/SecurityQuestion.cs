/*
 * Mutable question-and-answer pair; the empty constructor leaves both strings null until they are
 * set.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class SecurityQuestion
    {
        public SecurityQuestion()
        {
        }

        public SecurityQuestion(string question, string answer)
        {
            Question = question;
            Answer = answer;
        }

        public string Question { get; set; }
        public string Answer { get; set; }
    }
}
