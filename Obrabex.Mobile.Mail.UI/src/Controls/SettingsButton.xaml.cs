/*
 * Turns three bindable properties into the tile's behaviour: each change callback copies the new
 * value into an element named in the XAML. Command goes to the tap recognizer on the outer frame,
 * Image to the image and Text to the title label. Values only flow outward; nothing is read back
 * from those elements.
 */
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsButton : ContentView
    {
        public SettingsButton()
        {
            // Creates the named elements that the change callbacks write to; those callbacks can
            // only run once construction has finished, so the fields are set by then.
            InitializeComponent();
        }

        /// <summary>
        /// The default is null and the callback runs only when the value changes, so a tile never
        /// given a command has no tap action.
        /// </summary>
        public static readonly BindableProperty CommandProperty =
                         BindableProperty.Create("Command", typeof(ICommand), typeof(SettingsButton), null, BindingMode.OneWay, null, new BindableProperty.BindingPropertyChangedDelegate(OnCommandChanged));

        public static readonly BindableProperty ImageProperty =
                         BindableProperty.Create("Image", typeof(ImageSource), typeof(SettingsButton), null, BindingMode.OneWay, null, new BindableProperty.BindingPropertyChangedDelegate(OnImageChanged));

        public static readonly BindableProperty TextProperty =
                         BindableProperty.Create("Text", typeof(string), typeof(SettingsButton), null, BindingMode.OneWay, null, new BindableProperty.BindingPropertyChangedDelegate(OnTextChanged));

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public ImageSource Image
        {
            get { return (ImageSource)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }


        private static void OnCommandChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as SettingsButton;
            // Handing the command to the recognizer makes a tap anywhere on the tile execute it; a
            // null value removes the tap action.
            if (control != null)
                control.TapGestureRecognizer.Command = (ICommand)newValue;
        }

        private static void OnImageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as SettingsButton;
            if (control != null)
                control.ImageControl.Source = (ImageSource)newValue;
        }

        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as SettingsButton;
            if (control != null)
                control.Title.Text = (string)newValue;
        }
    }
}
