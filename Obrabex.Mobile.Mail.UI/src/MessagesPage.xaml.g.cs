#pragma warning disable 1591

namespace Obrabex.Mobile.Mail.UI {
    using Xamarin.Forms.Xaml;
    
    
    [Xamarin.Forms.Xaml.XamlFilePathAttribute("MessagesPage.xaml")]
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class MessagesPage : global::Obrabex.Mobile.Mail.UI.Controls.MessagesContentPage {
    }
}
