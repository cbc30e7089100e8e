/*
 * Loads the error page's layout and, only in the designer, binds a sample ErrorViewModel so the
 * labels show text; otherwise the constructor sets no binding context itself.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ErrorPage : ContentPage
    {
        public ErrorPage()
        {
            InitializeComponent();

            if (DesignMode.IsDesignModeEnabled)
            {
                // ErrorViewModel's constructor needs IAppSettings, so one is taken from Prism's
                // container.
                var appSettings = ContainerLocator.Container.Resolve<IAppSettings>();
                BindingContext = new ErrorViewModel(appSettings)
                {
                    ErrorInfo = "This is the detailed info for the error",
                    Message = "A message",
                    FullDetails = "This will be the full callstack\r\nWith multiple lines\r\nof text"
                };
            }
        }
    }
}
