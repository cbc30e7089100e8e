/*
 * Wraps a Plugin.InAppBilling product for display. It passes through the product's description,
 * localized price and id, and builds a localized subscribe label once.
 */
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.Common.Contracts;
using Plugin.InAppBilling;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class InAppBillingProductViewModel : ObrabexViewModelBase
    {
        #region Private Variables

        private readonly InAppBillingProduct _product;

        #endregion

        #region Constructors

        public InAppBillingProductViewModel(
            InAppBillingProduct product, 
            IStringLocalizer localizer)
        {
            _product = product;
            // _product must be assigned first, because LocalizedPrice reads it. With a price of
            // "$4.99" and untranslated strings, this gives "Subscribe [$4.99 per year]".
            DisplayText = $"{localizer.Localize("Subscribe")} [{LocalizedPrice} {localizer.Localize("per year")}]";
        }

        #endregion

        #region Properties

        public string Description => _product.Description;

        public string DisplayText { get; }

        public string LocalizedPrice => _product.LocalizedPrice;

        public string ProductId => _product.ProductId;

        #endregion
    }
}
