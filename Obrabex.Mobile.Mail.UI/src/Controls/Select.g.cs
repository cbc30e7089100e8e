using System;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI.Controls {
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class Select : global::Xamarin.Forms.ContentView {
        
        public static readonly global::Xamarin.Forms.BindableProperty CommandProperty = global::Xamarin.Forms.BindableProperty.Create("Command", typeof(global::System.Windows.Input.ICommand), typeof(global::Obrabex.Mobile.Mail.UI.Controls.Select), default(global::System.Windows.Input.ICommand), Xamarin.Forms.BindingMode.OneWay);
        
        
        
        public static readonly global::Xamarin.Forms.BindableProperty TextProperty = global::Xamarin.Forms.BindableProperty.Create("Text", typeof(string), typeof(global::Obrabex.Mobile.Mail.UI.Controls.Select), defaultValue: "", defaultBindingMode: Xamarin.Forms.BindingMode.OneWay, propertyChanged: global::Obrabex.Mobile.Mail.UI.Controls.Select.OnTextChanged);
        
        
        
        public static readonly global::Xamarin.Forms.BindableProperty MinWidthProperty = global::Xamarin.Forms.BindableProperty.Create("MinWidth", typeof(int), typeof(global::Obrabex.Mobile.Mail.UI.Controls.Select), defaultValue: 0);
        
        
        
        public static readonly global::Xamarin.Forms.BindableProperty TextColorProperty = global::Xamarin.Forms.BindableProperty.Create("TextColor", typeof(global::Xamarin.Forms.Color), typeof(global::Obrabex.Mobile.Mail.UI.Controls.Select), defaultValue: global::Xamarin.Forms.Color.Black, propertyChanged: global::Obrabex.Mobile.Mail.UI.Controls.Select.OnTextColorChanged);
        
        public string Text {
            get {
                return (string)base.GetValue(TextProperty);
            }
            set {
                base.SetValue(TextProperty, value);
            }
        }
        
        public int MinWidth {
            get {
                return (int)base.GetValue(MinWidthProperty);
            }
            set {
                base.SetValue(MinWidthProperty, value);
            }
        }
        
        public global::Xamarin.Forms.Color TextColor {
            get {
                return (global::Xamarin.Forms.Color)base.GetValue(TextColorProperty);
            }
            set {
                base.SetValue(TextColorProperty, value);
            }
        }
        
        public global::System.Windows.Input.ICommand Command {
            get {
                return (global::System.Windows.Input.ICommand)base.GetValue(CommandProperty);
            }
            set {
                base.SetValue(CommandProperty, value);
            }
        }
        
        public static void OnTextChanged(global::Xamarin.Forms.BindableObject obj, object oldValue, object newValue) {
            var select = obj as global::Obrabex.Mobile.Mail.UI.Controls.Select;
            
            if (select != null) {
                select.TextLabel.Text = newValue?.ToString();
            }
        }
        
        public static void OnTextColorChanged(global::Xamarin.Forms.BindableObject obj, object oldValue, object newValue) {
            var select = obj as global::Obrabex.Mobile.Mail.UI.Controls.Select;
            
            if (select != null) {
                select.TextLabel.TextColor = (Xamarin.Forms.Color)newValue;
                select.ChevronDown.TextColor = (Xamarin.Forms.Color)newValue;
            }
        }
        
        public Select()
        {
            this.InitializeComponent();

            if (global::Xamarin.Forms.DesignMode.IsDesignModeEnabled)
            {
                Text = "Test Classification";
            }

            var gestureRecognizer = new global::Xamarin.Forms.TapGestureRecognizer();
			gestureRecognizer.Tapped += (o, a) => {
				Command?.Execute(null);
                return;
			};
			this.GestureRecognizers.Add(gestureRecognizer);
        }
        
        
        protected override global::Xamarin.Forms.SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var request = base.OnMeasure(widthConstraint, heightConstraint);
            return new global::Xamarin.Forms.SizeRequest(new global::Xamarin.Forms.Size(Math.Max(request.Request.Width, MinWidth), request.Request.Height), request.Minimum);
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);
        }
    }
}
