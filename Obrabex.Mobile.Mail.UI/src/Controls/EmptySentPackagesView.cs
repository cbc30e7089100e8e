/*
 * What the sent packages list shows when it has no items: that nothing was found while searching,
 * else that no protected messages have been sent yet.
 */
using Obrabex.Mobile.Mail.UI.Localization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class EmptySentPackagesView : ContentView
    {
        public static readonly BindableProperty SearchingProperty = BindableProperty.Create(nameof(Searching), typeof(bool), typeof(EmptySentPackagesView), false,
            propertyChanged: (bindable, oldValue, newValue) => ((EmptySentPackagesView)bindable).UpdateText());

        private readonly Label _label = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.CenterAndExpand,
            Margin = new Thickness(24)
        };

        public EmptySentPackagesView()
        {
            Content = _label;
            UpdateText();
        }

        public bool Searching
        {
            get => (bool)GetValue(SearchingProperty);
            set => SetValue(SearchingProperty, value);
        }

        private void UpdateText()
        {
            _label.Text = ResourceResolver.Current.Localize(Searching ? "No sent packages match your search" : "You have not sent any protected messages yet");
        }
    }
}
