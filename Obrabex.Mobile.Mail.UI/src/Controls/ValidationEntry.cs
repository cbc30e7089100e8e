/*
 * An Entry that stores two extra bindable values, a validity flag and an error colour, for styles
 * or renderers to read; it draws nothing with them itself.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ValidationEntry : Entry
    {
        /// <summary>
        /// Defaults to true, so a new entry counts as valid until it is bound or set to false.
        /// </summary>
        public static readonly BindableProperty IsValidProperty = BindableProperty.Create(propertyName: nameof(IsValid), returnType: typeof(bool), declaringType: typeof(ValidationEntry), defaultValue: true, defaultBindingMode: BindingMode.OneWay);

        public static BindableProperty ErrorColorProperty = BindableProperty.Create(nameof(ErrorColor), typeof(Color), typeof(ValidationEntry), Color.White, defaultBindingMode: BindingMode.OneWay);
        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            set
            {
                SetValue(IsValidProperty, value);
            }
        }

        public Color ErrorColor
        {
            get { return (Color)GetValue(ErrorColorProperty); }
            set
            {
                SetValue(ErrorColorProperty, value);
            }
        }

    }
}
