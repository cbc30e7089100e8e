/*
 * Shows changelog HTML, picking through the bool navigation value either the latest entry alone or
 * every entry merged into one page. Initialize copies NavInfo into IsPopup and sets Html, which
 * SetProperty reports to bindings. The two commands go back or navigate to "ChangelogPage".
 */
using System.Linq;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class ChangelogViewModel : ObrabexInitViewModel<bool>
    {
        private readonly IChangeLogProvider _changeLogProvider;
        private string _html;

        public ChangelogViewModel(INavigationService navigationService, IChangeLogProvider changeLogProvider) :
            base(navigationService)
        {
            _changeLogProvider = changeLogProvider;
            CloseChangelogCommand = new DelegateCommand(() => navigationService.GoBackAsync());
            OpenChangelogCommand = new DelegateCommand(() => navigationService.NavigateAsync("ChangelogPage"));
        }

        public string Html
        {
            get => _html;
            set => SetProperty(ref _html, value);
        }

        public bool IsPopup { get; set; }
              
        public ICommand CloseChangelogCommand { get; }
        public ICommand OpenChangelogCommand { get; }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            IsPopup = NavInfo;

            if(IsPopup)
            {
                Html = _changeLogProvider.GetLatestChangeLog().Content;
            }
            else
            {
                Html = LoadAllChangelogs(); 
            }
        }

        private string LoadAllChangelogs()
        {
            var changeLog = _changeLogProvider.GetChangeLogs().ToList();
            // The first entry is the host document and later bodies are spliced into it; First
            // throws if the provider returns no changelogs.
            var fullChangelog = changeLog.First().Content;
            var end = fullChangelog.IndexOf("</body>", System.StringComparison.Ordinal);

            foreach (var log in changeLog.Skip(1))
            {
                // Keeps the text after the last "<body>" and before the next "</body>"; content
                // without "<body>" is taken whole up to its first "</body>".
                var body = log.Content.Split("<body>").LastOrDefault()?.Split("</body>");
                if (body != null)
                {
                    var part = "<hr> \r\n" + body.FirstOrDefault();
                    fullChangelog = fullChangelog.Insert(end, part);
                    // Moving end past the inserted text keeps entries in provider order: end 100
                    // and a 30-character part put the next insert at 130.
                    end += part.Length;
                }
            }

            return fullChangelog;
        }
    }
}
