/*
 * Flyout page that adds one bindable integer property, DrawerWidth.
 */
namespace Obrabex.Mobile.Mail.UI.Controls
{
    using Xamarin.Forms;

    public class MailFlyoutPage : FlyoutPage
    {
        /// <summary>
        /// Defaults to 40; because the default mode is two-way, bindings without an explicit mode
        /// write changes back to their source.
        /// </summary>
        public static readonly BindableProperty DrawerWidthProperty = BindableProperty.Create(nameof(DrawerWidth), typeof(int), typeof(MailFlyoutPage), 40, BindingMode.TwoWay, null, null, null, null, null);
        public int DrawerWidth
        {
            get => (int)GetValue(DrawerWidthProperty);
            set => SetValue(DrawerWidthProperty, value);
        }
    }
}
