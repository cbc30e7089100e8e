/*
 * Shows a pick list of classification names whenever the bound view model's properties object asks
 * for a classification, then returns the chosen one to that object. Once the view model assigns
 * PropertiesViewModel, the page stores it and listens to its SelectItem event.
 */
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.ViewModels;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Localization = Obrabex.Mobile.Mail.UI.Localization;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class SentPackagePropertiesPage : TabbedPage
    {
        private Obrabex.Mobile.Common.Contracts.ISelectHandler<Classification, SelectClassificationEventArgs> _composer;

        private SentPackagePropertiesViewModel _viewModel;

        public SentPackagePropertiesPage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            if (_viewModel != null)
            {
                _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
                _viewModel = null;
            }

            if (_composer != null)
            {
                // Detaches from the previously stored object so that it no longer opens the sheet.
                _composer.SelectItem -= OnSelectClassification;
            }

            if (BindingContext is SentPackagePropertiesViewModel vm)
            {
                _viewModel = vm;
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            var vm = _viewModel;
            if (vm != null && args.PropertyName == nameof(vm.PropertiesViewModel))
            {
                if (_composer != null)
                {
                    _composer.SelectItem -= OnSelectClassification;
                }

                _composer = vm.PropertiesViewModel;
                _composer.SelectItem += OnSelectClassification;
            }
        }

        private async void OnSelectClassification(
            object sender,
            SelectClassificationEventArgs e)
        {
            var cancelButtonText = Localization.ResourceResolver.Current.Localize("Cancel");
            var result = await DisplayActionSheet(
                     Localization.ResourceResolver.Current.Localize("Select Classification"),
                     cancelButtonText,
                     null,
                     e.Classifications.Select(x => x.Name).ToArray());

            // A cancel returns the localized cancel text, so the result is compared with that same
            // string.
            if (!string.Equals(result, cancelButtonText))
            {
                // Matching is by name, so among duplicate names the first one wins.
                _composer.ItemSelected(e.Classifications.FirstOrDefault(x => x.Name == result));
            }
        }
    }
}
