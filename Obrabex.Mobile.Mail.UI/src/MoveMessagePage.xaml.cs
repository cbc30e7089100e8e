/*
 * Hosts the move-message screen and pops it off the navigation stack whenever a binding context
 * that implements INavigationDrawEvents raises CloseDraw.
 */
using Obrabex.Mobile.Mail.UI.Converters;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MoveMessagePage : ContentPage
    {
        public MoveMessagePage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            if (BindingContext is INavigationDrawEvents navigationDrawEvents)
            {
                // A subscription is added on every binding-context change that passes the type
                // check, and nothing here removes it, so each such context can trigger a pop.
                navigationDrawEvents.CloseDraw += async (sender, args) =>
                {
                    await Navigation.PopAsync();
                };
            }

            base.OnBindingContextChanged();
        }
    }
}
