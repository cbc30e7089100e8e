/*
 * Lets the user choose one of several strings offered by the page's binding context. When the
 * bound view model raises SelectItem with choices, the page shows them in an action sheet and
 * reports the pick back through ItemSelected.
 */
using Obrabex.Mobile.Mail.UI.Localization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ObrabexAccountRecoveryPage : ContentPage
    {
        /// <summary>
        /// Kept so the page can unsubscribe from this handler when the binding context is replaced.
        /// </summary>
        Obrabex.Mobile.Common.Contracts.ISelectHandler<string, string[]> _selectHandler;

        public ObrabexAccountRecoveryPage()
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);
            CaptchaResponse.Keyboard = Keyboard.Create(KeyboardFlags.CapitalizeCharacter);
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Detach first so a replaced view model no longer triggers sheets on this page.
            if (_selectHandler != null)
            {
                _selectHandler.SelectItem -= selectNewItem;
            }

            if (BindingContext is Obrabex.Mobile.Common.Contracts.ISelectHandler<string, string[]> selectHandler)
            {
                _selectHandler = selectHandler;
                _selectHandler.SelectItem += selectNewItem;
            }
        }

        async void selectNewItem(object sender, string[] args)
        {
            // An empty list shows no sheet.
            if (args.Length == 0)
            {
                return;
            }

            var cancelButtonText = ResourceResolver.Current.Localize("Cancel");
            var result = await DisplayActionSheet(ResourceResolver.Current.Localize("Select Question"), cancelButtonText, null, args);

            // Picking Cancel returns the cancel text, which is not reported.
            if (!string.Equals(result, cancelButtonText))
            {
                _selectHandler.ItemSelected(result);
            }
        }
    }
}
