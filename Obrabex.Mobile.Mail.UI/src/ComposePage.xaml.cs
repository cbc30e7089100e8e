/*
 * Code-behind for a mail compose page that connects the recipient fields, a collapsible Cc/Bcc
 * area and a classification action sheet to the page's bound composer. When the binding context
 * changes, the page moves its event subscriptions to the new IComposer. That composer then calls
 * back to resolve recipients before sending, to drop invalid recipients, or to ask the user to
 * pick a classification. Focus and selection handlers collapse every recipient field except the
 * selected one and, on iOS, scroll the header or the body into view. Text typed into a recipient
 * field is copied into that field's own view model as SearchText.
 */
using System;
using System.Linq;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.UI.Localization;
using Obrabex.Mobile.Mail.ViewModels;
using Prism.Ioc;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI
{
    public partial class ComposePage : ContentPage
    {
        /// <summary>
        /// The composer whose events are currently subscribed. It is kept so those handlers can be
        /// detached when the binding context is replaced.
        /// </summary>
        private IComposer _composer;

        public ComposePage()
        {
            InitializeComponent();

            NavigationPage.SetBackButtonTitle(this, string.Empty);
            // The expand button's glyph follows IsVisible. Visibility changes from the button,
            // from CollapseExpanded or from To_Selected all update it.
            ExpandableToField.PropertyChanged += ExpandableToFieldOnPropertyChanged;
        }

        private void ExpandableToFieldOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ExpandableToField.IsVisible)) return;
            
            ExpandButton.Text = ExpandableToField.IsVisible
                ? "\uF077"
                : "\uF078";
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // Detach from the previous composer first, so a replaced view model no longer calls
            // back into this page.
            if (_composer != null)
            {
                _composer.OnBeforeSending -= HandleBeforeSending;
                _composer.SelectItem -= OnSelectClassification;
                _composer.SendingWithInvalidRecipients -= ClearInvalidRecipients;
            }

            // If the new context is not an IComposer, no handlers are attached and _composer keeps
            // its previous value.
            if (BindingContext is IComposer composer)
            {
                _composer = composer;
                
                _composer.SelectItem += OnSelectClassification;
                _composer.OnBeforeSending += HandleBeforeSending;
                _composer.SendingWithInvalidRecipients += ClearInvalidRecipients;
            }
        }

        /// <summary>
        /// Resolves any pending text in all three recipient fields before the composer sends.
        /// </summary>
        void HandleBeforeSending(object sender, EventArgs e)
        {
            RecipientTo.Resolve();
            RecipientCc.Resolve();
            RecipientBcc.Resolve();
        }

        private void ClearInvalidRecipients(object sender, EventArgs e)
        {
            RecipientTo.ClearInvalidRecipients();
            RecipientCc.ClearInvalidRecipients();
            RecipientBcc.ClearInvalidRecipients();
        }
        
        /// <summary>
        /// Builds one action per classification name, then appends a localized cancel action with
        /// no callback. Choosing a name passes it back through SetClassification.
        /// </summary>
        private void OnSelectClassification(object sender, SelectClassificationEventArgs e)
        {
            ResourceResolver.Current.Localize("Cancel");
            var deviceServices = ContainerLocator.Container.Resolve<IDeviceServices>();

            var names = e.Classifications.Select(x => x.Name).ToArray();
            var options = names.Select(n => new AlertAction(n, () => SetClassification(n, e.Classifications))).ToList();

            options.Add(new AlertAction(
                ResourceResolver.Current.Localize("Cancel"),
                ActionType.Cancel,
                null));

            deviceServices.Messaging.ShowActionSheet(
                ResourceResolver.Current.Localize("Select Classification"),
                null,
                options.ToArray());
        }
        
        /// <summary>
        /// Matches the picked name case-insensitively against the same array, and the first match
        /// wins. If nothing matches, the composer is not told.
        /// </summary>
        private void SetClassification(string classificationName, Classification[] classifications)
        {
            var classification = classifications.FirstOrDefault(x =>
                string.Equals(x.Name, classificationName, StringComparison.OrdinalIgnoreCase));

            if (classification != null)
            {
                _composer.ItemSelected(classification);
            }
        }

        /// <summary>
        /// Keeps the Cc/Bcc area open only while either field holds tokens. For example, one
        /// address in Cc keeps it visible, while empty Cc and Bcc hide it.
        /// </summary>
        void CollapseExpanded()
        {
            ExpandableToField.IsVisible = RecipientBcc.HasTokens || RecipientCc.HasTokens;
        }

        /// <summary>
        /// Collapses every field except the selected one. RecipientExpanded.None falls to the
        /// default branch and collapses all three.
        /// </summary>
        void ShowRecipients(RecipientExpanded type)
        {
            switch (type)
            {
                case RecipientExpanded.To:
                    RecipientCc.Collapse();
                    RecipientBcc.Collapse();
                    break;
                case RecipientExpanded.Cc:
                    RecipientTo.Collapse();
                    RecipientBcc.Collapse();
                    break;
                case RecipientExpanded.Bcc:
                    RecipientTo.Collapse();
                    RecipientCc.Collapse();
                    break;
                default:
                    RecipientTo.Collapse();
                    RecipientCc.Collapse();
                    RecipientBcc.Collapse();
                    break;
            }
        }

        /// <summary>
        /// Selecting To also opens the Cc/Bcc area, so every recipient field is reachable.
        /// </summary>
        async void To_Selected(object sender, EventArgs e)
        {
            ShowRecipients(RecipientExpanded.To);
            ExpandableToField.IsVisible = true;

            if(Device.RuntimePlatform == Device.iOS)
            {
                await ScrollToFocusHeaderIos();
            }
        }

        void Cc_Selected(object sender, EventArgs e)
        {
            ShowRecipients(RecipientExpanded.Cc);
        }

        void Bcc_Selected(object sender, EventArgs e)
        {
            ShowRecipients(RecipientExpanded.Bcc);
        }

        void Handle_Selected(object sender, EventArgs e)
        {
            CollapseExpanded();
        }

        async void Editor_Focused(object sender, FocusEventArgs e)
        {
            CollapseExpanded();
            ShowRecipients(RecipientExpanded.None);

            // On iOS, if the view is scrolled less than the header's height, it scrolls down by
            // that height so the editor sits at the top. For example, with a header of 200 and
            // ScrollY at 50, it scrolls to 200.
            if (Device.RuntimePlatform == Device.iOS && ScrollView.ScrollY < MessageHeader.Height)
            {
                await ScrollView.ScrollToAsync(0, MessageHeader.Height, true);
            }
        }

        async void MessageHeader_OnFocused(object sender, FocusEventArgs e)
        {
            CollapseExpanded();
            ShowRecipients(RecipientExpanded.None);

            if (Device.RuntimePlatform == Device.iOS)
            {
                await ScrollToFocusHeaderIos();
            }
        }

        async System.Threading.Tasks.Task ScrollToFocusHeaderIos()
        {
            await ScrollView.ScrollToAsync(0, 0, true);
        }

        void Expander_OnClicked(object sender, EventArgs e) 
            => ExpandableToField.IsVisible = ! ExpandableToField.IsVisible;

        /// <summary>
        /// Each recipient control's BindingContext must be a RecipientCollectionViewModel, or the
        /// cast throws.
        /// </summary>
        void Recipient_TextChanged(object sender, TextChangedEventArgs e)
            => ((RecipientCollectionViewModel)((BindableObject)sender).BindingContext).SearchText = e.NewTextValue;
    }
}
