/*
 * A tappable chip that shows one line of text and a small delete image inside a frame, and reports
 * a tap on the chip and a tap on the image as separate events. The colour and corner radius
 * properties are bindable, and their static change callbacks copy each new value onto the frame or
 * label declared in the XAML. Those named elements exist only after InitializeComponent has run in
 * the constructor. Text does not use the property system and goes straight to the label, and Tag
 * holds any caller object alongside the chip.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TokenView : ContentView
    {
        /// <summary>
        /// Raised with this view as sender when a tap reaches the ContentView's own gesture
        /// recognizer; the arguments are always EventArgs.Empty, so handlers tell chips apart by
        /// sender or its Tag.
        /// </summary>
        public event EventHandler Tapped;
        /// <summary>
        /// Raised with this view as sender when the small delete image is tapped, through the
        /// image's own gesture recognizer in the XAML.
        /// </summary>
        public event EventHandler TokenDeleteTapped;

        /// <summary>
        /// Default DarkGray; the callback fires when the stored value changes, and no code here
        /// copies the default onto TokenFrame, so the frame takes this colour only once the
        /// property is set.
        /// </summary>
        public static readonly BindableProperty TokenBackgroundColorProperty = BindableProperty.Create(nameof(TokenBackgroundColor),
                                                                                                      typeof(Color),
                                                                                                      typeof(TokenView),
                                                                                                      Color.DarkGray,
                                                                                                      propertyChanged: OnTokenBackgroundColorChanged,
                                                                                                      defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// Default Black; the callback writes each new value to the label's TextColor.
        /// </summary>
        public static readonly BindableProperty TokenTextColorProperty = BindableProperty.Create(nameof(TokenTextColor),
                                                                                                 typeof(Color),
                                                                                                 typeof(TokenView),
                                                                                                 Color.Black,
                                                                                                 propertyChanged: OnTokenTextColorChanged,
                                                                                                 defaultBindingMode: BindingMode.OneWay);

        /// <summary>
        /// Default Black; the callback writes each new value to TokenFrame.BorderColor.
        /// </summary>
        public static readonly BindableProperty TokenBorderColorProperty = BindableProperty.Create(nameof(TokenBorderColor),
                                                                                                    typeof(Color),
                                                                                                    typeof(TokenView),
                                                                                                    Color.Black,
                                                                                                    propertyChanged: OnTokenBorderColorChanged,
                                                                                                    defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// Default 0 gives square corners; setting 8, for example, rounds each corner of TokenFrame
        /// by 8 units.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius),
                                                                                               typeof(int),
                                                                                               typeof(TokenView),
                                                                                               0,
                                                                                               propertyChanged: OnCornerRadiusChanged,
                                                                                               defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// Has no change callback, so setting it only updates the stored value.
        /// </summary>
        public static readonly BindableProperty CanSelectProperty = BindableProperty.Create(nameof(CanSelect),
                                                                                            typeof(bool),
                                                                                            typeof(TokenView),
                                                                                            false,
                                                                                            defaultBindingMode: BindingMode.OneWay);
        public TokenView()
        {
            // Builds the XAML tree and assigns TokenFrame, TokenText and DeleteTag, which every
            // callback and the Text property dereference.
            InitializeComponent();
        }
        /// <summary>
        /// Not bindable: it reads and writes TokenText.Text directly, so it cannot be the target of
        /// a binding and raises no property change.
        /// </summary>
        public string Text { get { return TokenText.Text; } set { TokenText.Text = value; } }

        public Color TokenTextColor
        {
            get { return (Color)GetValue(TokenTextColorProperty); }
            set
            {
                SetValue(TokenTextColorProperty, value);
            }
        }

        public Color TokenBackgroundColor
        {
            get { return (Color)GetValue(TokenBackgroundColorProperty); }
            set
            {
                SetValue(TokenBackgroundColorProperty, value);
            }
        }

        public Color TokenBorderColor
        {
            get { return (Color)GetValue(TokenBorderColorProperty); }
            set
            {
                SetValue(TokenBorderColorProperty, value);
            }
        }
        public int CornerRadius
        {
            get { return (int)GetValue(CornerRadiusProperty); }
            set
            {
                SetValue(CornerRadiusProperty, value);
            }
        }

        public bool CanSelect
        {
            get { return (bool)GetValue(CanSelectProperty); }
            set
            {
                SetValue(CanSelectProperty, value);
            }
        }

        /// <summary>
        /// Not read anywhere in this class; callers can keep their own object here and recover it
        /// from the sender of Tapped or TokenDeleteTapped.
        /// </summary>
        public object Tag { get; set; }
        /// <summary>
        /// Static and shared by all instances, so it recovers the instance from obj; casting
        /// newValue to Color matches the property's declared return type.
        /// </summary>
        public static void OnTokenBackgroundColorChanged(BindableObject obj, object oldValue, object newValue)
        {
            var mine = obj as TokenView;
            if (mine != null)
            {
                mine.TokenFrame.BackgroundColor = (Color)newValue;
            }
        }
        public static void OnTokenBorderColorChanged(BindableObject obj, object oldValue, object newValue)
        {
            var mine = obj as TokenView;
            if (mine != null)
            {
                mine.TokenFrame.BorderColor = (Color)newValue;
            }
        }
        public static void OnCornerRadiusChanged(BindableObject obj, object oldValue, object newValue)
        {
            var mine = obj as TokenView;
            if (mine != null)
            {
                // Frame.CornerRadius is a float, so the int converts implicitly, for example 5
                // becomes 5.0f.
                mine.TokenFrame.CornerRadius = (int)newValue;
            }
        }
        public static void OnTokenTextColorChanged(BindableObject obj, object oldValue, object newValue)
        {
            var mine = obj as TokenView;
            if (mine != null)
            {
                mine.TokenText.TextColor = (Color)newValue;
            }
        }
        void Handle_Tapped(object sender, System.EventArgs e)
        {
            // The gesture's own sender and arguments are dropped and this view is passed instead;
            // with no subscribers the null-conditional call does nothing.
            Tapped?.Invoke(this, EventArgs.Empty);
        }

        void Delete_Tapped(object sender, EventArgs e)
        {
            TokenDeleteTapped?.Invoke(this, EventArgs.Empty);
        }
    }
}
