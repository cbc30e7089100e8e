/*
 * A list cell that only stores three bindable values, a highlight flag and two background colours,
 * for bindings, styles or other code to set and read; it applies none of them itself.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class SelectableViewCell : ViewCell
    {
        /// <summary>
        /// Registered with no default value, so an unset IsHighlighted reads as false.
        /// </summary>
        public static readonly BindableProperty IsHighlightedProperty =
            BindableProperty.Create(nameof(IsHighlighted), typeof(bool), typeof(SelectableViewCell));
        /// <summary>
        /// The two colour properties are independent; nothing here picks one of them based on
        /// IsHighlighted.
        /// </summary>
        public static readonly BindableProperty SelectedItemBackgroundColorProperty =
            BindableProperty.Create(nameof(SelectedItemBackgroundColor), typeof(Color), typeof(SelectableViewCell));          
        public static readonly BindableProperty UnselectedItemBackgroundColorProperty =
            BindableProperty.Create(nameof(UnselectedItemBackgroundColor), typeof(Color), typeof(SelectableViewCell));
         
        /// <summary>
        /// Each wrapper goes through GetValue and SetValue, so values from bindings, styles and
        /// code share one store and a change raises property-change notification.
        /// </summary>
        public Color SelectedItemBackgroundColor
        {
            get => (Color)GetValue(SelectedItemBackgroundColorProperty);
            set => SetValue(SelectedItemBackgroundColorProperty, value);
        }

        public Color UnselectedItemBackgroundColor
        {
            get => (Color)GetValue(UnselectedItemBackgroundColorProperty);
            set => SetValue(UnselectedItemBackgroundColorProperty, value);
        }

        public bool IsHighlighted
        {
            get => (bool)GetValue(IsHighlightedProperty);
            set => SetValue(IsHighlightedProperty, value);
        }
    }
}
