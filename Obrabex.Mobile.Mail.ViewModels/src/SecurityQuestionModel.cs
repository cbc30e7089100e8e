/*
 * One security question row of the account recovery form. ChangeQuestion asks the form to offer
 * the questions not yet in use for this row; a changed answer makes the form check itself again.
 */
using System.Windows.Input;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class SecurityQuestionModel : ObrabexViewModelBase
    {
        private readonly ObrabexAccountRecoveryViewModel _form;
        private string _question;
        private string _answer;

        public SecurityQuestionModel(ObrabexAccountRecoveryViewModel form, int index, string question, string answer = null)
        {
            _form = form;
            _question = question;
            _answer = answer;
            ChangeQuestion = new DelegateCommand(() => _form.UpdateQuestion(index));
        }

        public string Question
        {
            get => _question;
            set => SetProperty(ref _question, value);
        }

        public string Answer
        {
            get => _answer;
            set => SetProperty(ref _answer, value, _form.RevalidateForm);
        }

        public ICommand ChangeQuestion { get; }

        public SecurityQuestion toCoreModel() => new SecurityQuestion(Question, Answer);
    }
}
