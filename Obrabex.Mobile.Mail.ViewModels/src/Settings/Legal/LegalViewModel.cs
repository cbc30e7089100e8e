/*
 * Shows one legal page: it takes the title and resource name from the navigation info and reads
 * the whole embedded HTML resource into Body as one string.
 */
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Navigation;
using System.IO;
using System.Reflection;

namespace Obrabex.Mobile.Mail.ViewModels.Settings.Legal
{
    public class LegalViewModel : ObrabexInitViewModel<Common.Navigation.LegalViewNagivationInfo>
    {
        private string _body;
        private string _title;

        public string Body
        {
            get
            {
                return _body;
            }
            set
            {
                SetProperty(ref _body, value);
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetProperty(ref _title, value);
            }
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            // Runs after base.Initialize, so NavInfo is used only once the parameters have been
            // handed to the base class.
            LoadContent(NavInfo.ResourcePath);
            Title = NavInfo.Title;
        }

        private void LoadContent(string namespacePath)
        {
            // The resource is looked up in the assembly that defines Constants; an unknown name
            // gives a null stream, which makes the StreamReader constructor throw.
            using (StreamReader sr = new StreamReader(typeof(Constants).GetTypeInfo().Assembly.GetManifestResourceStream(namespacePath)))
            {
                Body = sr.ReadToEnd();
            }
        }
    }
}
