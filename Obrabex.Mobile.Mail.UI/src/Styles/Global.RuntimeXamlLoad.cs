/*
 * Ties the embedded Styles/Global.xaml resource to the Global resource dictionary, and can fill
 * that dictionary at runtime by parsing the XAML.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly:Xamarin.Forms.Xaml.XamlResourceIdAttribute("Obrabex.Mobile.Mail.UI.Styles.Global.xaml", "Styles/Global.xaml", typeof(global::Obrabex.Mobile.Mail.UI.Styles.Global))]

namespace Obrabex.Mobile.Mail.UI.Styles {
    using System.Reflection.Emit;
    
    
    public partial class Global : global::Xamarin.Forms.ResourceDictionary {
        private void __InitComponentRuntime() {
            // Passing the Global type lets the loader find the XAML that the assembly-level
            // resource id attribute registered for this type.
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::Obrabex.Mobile.Mail.UI.Styles.Global));
        }
    }
}
