using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly:Xamarin.Forms.Xaml.XamlResourceIdAttribute("Obrabex.Mobile.Mail.UI.Styles.LightTheme.xaml", "Styles/LightTheme.xaml", typeof(global::Obrabex.Mobile.Mail.UI.Styles.LightTheme))]

namespace Obrabex.Mobile.Mail.UI.Styles {
    /// <summary>
    /// The Light theme.
    /// </summary>
    [Xamarin.Forms.Xaml.XamlFilePathAttribute("Styles\\LightTheme.xaml")]
    [Xamarin.Forms.Xaml.XamlCompilationAttribute(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public class LightTheme : global::Xamarin.Forms.ResourceDictionary {
        
        public LightTheme() {
            this.InitializeComponent();
        }
        
        [System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent() {
            if (global::Xamarin.Forms.Internals.ResourceLoader.IsEnabled) {
                var assemblyName = new global::System.Reflection.AssemblyName(global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Obrabex.Mobile.Mail.UI.Styles.LightTheme)).Assembly.GetName().ToString());
                global::Xamarin.Forms.Internals.ResourceLoader.ResourceLoadingQuery query = new global::Xamarin.Forms.Internals.ResourceLoader.ResourceLoadingQuery();
                query.AssemblyName = assemblyName;
                query.ResourcePath = "Styles/LightTheme.xaml";
                query.Instance = this;
                if (global::Xamarin.Forms.Internals.ResourceLoader.CanProvideContentFor(query)) {
                    this.__InitComponentRuntime();
                    return;
                }
            }
            if (global::Xamarin.Forms.Xaml.Internals.XamlLoader.XamlFileProvider != null && global::Xamarin.Forms.Xaml.Internals.XamlLoader.XamlFileProvider.Invoke(this.GetType()) != null) {
                this.__InitComponentRuntime();
                return;
            }
            global::Xamarin.Forms.Color __color1 = new global::Xamarin.Forms.Color(1D, 1D, 1D, 1D);global::Xamarin.Forms.Color __color2 = new global::Xamarin.Forms.Color(0.9490196108818054D, 0.9490196108818054D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color3 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color4 = new global::Xamarin.Forms.Color(0.11372549086809158D, 0.14509804546833038D, 0.2549019753932953D, 1D);global::Xamarin.Forms.Color __color5 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color6 = new global::Xamarin.Forms.Color(0D, 0.08235294371843338D, 0.3764705955982208D, 1D);global::Xamarin.Forms.Color __color7 = new global::Xamarin.Forms.Color(0.8470588326454163D, 0.1568627506494522D, 0.3921568691730499D, 1D);global::Xamarin.Forms.Color __color8 = new global::Xamarin.Forms.Color(0.6549019813537598D, 0D, 0D, 1D);global::Xamarin.Forms.Color __color9 = new global::Xamarin.Forms.Color(0.11372549086809158D, 0.14509804546833038D, 0.2549019753932953D, 1D);global::Xamarin.Forms.Color __color10 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color11 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color12 = new global::Xamarin.Forms.Color(0.3764705955982208D, 0.3960784375667572D, 0.4588235318660736D, 1D);global::Xamarin.Forms.Color __color13 = new global::Xamarin.Forms.Color(0D, 0D, 0D, 1D);global::Xamarin.Forms.Color __color14 = new global::Xamarin.Forms.Color(0.3843137323856354D, 0.40392157435417175D, 0.46666666865348816D, 1D);global::Xamarin.Forms.Color __color15 = new global::Xamarin.Forms.Color(0.07450980693101883D, 0.10588235408067703D, 0.18431372940540314D, 1D);global::Xamarin.Forms.Color __color16 = new global::Xamarin.Forms.Color(0.07450980693101883D, 0.10588235408067703D, 0.18431372940540314D, 1D);global::Xamarin.Forms.Color __color17 = new global::Xamarin.Forms.Color(0.07450980693101883D, 0.10588235408067703D, 0.18431372940540314D, 1D);global::Xamarin.Forms.Color __color18 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color19 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color20 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color21 = new global::Xamarin.Forms.Color(0.5333333611488342D, 0.545098066329956D, 0.5921568870544434D, 1D);global::Xamarin.Forms.Color __color22 = new global::Xamarin.Forms.Color(1D, 1D, 1D, 1D);global::Xamarin.Forms.Color __color23 = new global::Xamarin.Forms.Color(0.9490196108818054D, 0.9490196108818054D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color24 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color25 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color26 = new global::Xamarin.Forms.Color(0.8470588326454163D, 0.16470588743686676D, 0.3921568691730499D, 1D);global::Xamarin.Forms.Color __color27 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color28 = new global::Xamarin.Forms.Color(0.3764705955982208D, 0.3960784375667572D, 0.4588235318660736D, 1D);global::Xamarin.Forms.Color __color29 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color30 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color31 = new global::Xamarin.Forms.Color(0.3764705955982208D, 0.3960784375667572D, 0.4588235318660736D, 1D);global::Xamarin.Forms.Color __color32 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color33 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color34 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color35 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color36 = new global::Xamarin.Forms.Color(0.9490196108818054D, 0.9490196108818054D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color37 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color38 = new global::Xamarin.Forms.Color(0.9529411792755127D, 0.95686274766922D, 0.9686274528503418D, 1D);global::Xamarin.Forms.Color __color39 = new global::Xamarin.Forms.Color(1D, 1D, 1D, 1D);global::Xamarin.Forms.Color __color40 = new global::Xamarin.Forms.Color(1D, 1D, 0.9960784316062927D, 1D);global::Xamarin.Forms.Color __color41 = new global::Xamarin.Forms.Color(0.3764705955982208D, 0.3960784375667572D, 0.4588235318660736D, 1D);global::Xamarin.Forms.Color __color42 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color43 = new global::Xamarin.Forms.Color(1D, 1D, 0.9960784316062927D, 1D);global::Xamarin.Forms.Color __color44 = new global::Xamarin.Forms.Color(0D, 0.08235294371843338D, 0.3764705955982208D, 1D);global::Xamarin.Forms.Color __color45 = new global::Xamarin.Forms.Color(0D, 0.08235294371843338D, 0.3764705955982208D, 1D);global::Xamarin.Forms.Color __color46 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color47 = new global::Xamarin.Forms.Color(0.2235294133424759D, 0.24705882370471954D, 0.32549020648002625D, 1D);global::Xamarin.Forms.Color __color48 = new global::Xamarin.Forms.Color(0.3764705955982208D, 0.3960784375667572D, 0.4588235318660736D, 1D);global::Xamarin.Forms.Color __color49 = new global::Xamarin.Forms.Color(1D, 1D, 0.9960784316062927D, 1D);global::Xamarin.Forms.Color __color50 = new global::Xamarin.Forms.Color(0D, 0.08235294371843338D, 0.3764705955982208D, 1D);global::Xamarin.Forms.Color __color51 = new global::Xamarin.Forms.Color(0D, 0.08235294371843338D, 0.3764705955982208D, 1D);global::Xamarin.Forms.Color __color52 = new global::Xamarin.Forms.Color(0D, 0.08235294371843338D, 0.3764705955982208D, 1D);LightTheme __el0;
#line hidden
            Xamarin.Forms.Xaml.Diagnostics.VisualDiagnostics.RegisterSourceInfo (__el0 = this, new global::System.Uri ($"Styles\\LightTheme.xaml{(((global::System.Xml.IXmlLineInfo)new Xamarin.Forms.Xaml.XmlLineInfo()).HasLineInfo () ? $";assembly={"Obrabex.Mobile.Mail.UI"};line={((global::System.Xml.IXmlLineInfo)new Xamarin.Forms.Xaml.XmlLineInfo()).LineNumber};pos={((global::System.Xml.IXmlLineInfo)new Xamarin.Forms.Xaml.XmlLineInfo()).LinePosition}" : $";assembly={"Obrabex.Mobile.Mail.UI"}")}", global::System.UriKind.Relative), 2, 2);var resource_dict = new Xamarin.Forms.Internals.NameScope();
#line 2 "Styles\\LightTheme.xaml"
var lightTheme = __el0;
#line default
#line 5 "Styles\\LightTheme.xaml"
            lightTheme.SetAndLoadSource (new global::System.Uri ($"DefaultTheme.xaml;assembly={"Obrabex.Mobile.Mail.UI"}", global::System.UriKind.RelativeOrAbsolute), "Styles/DefaultTheme.xaml", global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Obrabex.Mobile.Mail.UI.Styles.LightTheme)).Assembly, ((global::System.Xml.IXmlLineInfo)(new global::Xamarin.Forms.Xaml.XmlLineInfo(5, 14))));
            lightTheme.Add("BackgroundColor", __color1);
            lightTheme.Add("SecondaryBackgroundColor", __color2);
            lightTheme.Add("TextPrimaryColor", __color3);
            lightTheme.Add("TextSecondaryColor", __color4);
            lightTheme.Add("HorizontalRuleColor", __color5);
            lightTheme.Add("ObrabexBlue", __color6);
            lightTheme.Add("HyperlinkColor", __color7);
            lightTheme.Add("PolicyNoteErrorColor", __color8);
            lightTheme.Add("LabelColor", __color9);
            lightTheme.Add("TitleLabelColor", __color10);
            lightTheme.Add("MessagePreviewColor", __color11);
            lightTheme.Add("MessageDateColor", __color12);
            lightTheme.Add("MessageUnreadColor", __color13);
            lightTheme.Add("MessageReadColor", __color14);
            lightTheme.Add("AccessDeniedTextColor", __color15);
            lightTheme.Add("ErrorPageTitleTextColor", __color16);
            lightTheme.Add("ErrorPageTextColor", __color17);
            lightTheme.Add("ErrorPageDetailBackgroundColor", __color18);
            lightTheme.Add("TokenBackgroundColor", __color19);
            lightTheme.Add("SearchBackgroundColor", __color20);
            lightTheme.Add("SearchPlaceholderColor", __color21);
            lightTheme.Add("EmptyStateBackgroundColor", __color22);
            lightTheme.Add("EmptyStateSecondaryBackgroundColor", __color23);
            lightTheme.Add("SentPackagesBackgroundColor", __color24);
            lightTheme.Add("SentPackagesTabColor", __color25);
            lightTheme.Add("SentPackagesSelectedTabColor", __color26);
            lightTheme.Add("SentPackagesEditableBackgroundColor", __color27);
            lightTheme.Add("SentPackagesLabelColor", __color28);
            lightTheme.Add("SentPackagesListSubjectColor", __color29);
            lightTheme.Add("SentPackagesListRecipientColor", __color30);
            lightTheme.Add("SentPackagesListDetailsColor", __color31);
            lightTheme.Add("SentPackagesRecipientPrimaryColor", __color32);
            lightTheme.Add("SentPackagesRecipientSecondaryColor", __color33);
            lightTheme.Add("FolderSeparatorColor", __color34);
            lightTheme.Add("SelectedMessageBackgroundColor", __color35);
            lightTheme.Add("EmailContentBackgroundColor", __color36);
            lightTheme.Add("SelectedFolderColor", __color37);
            lightTheme.Add("SelectedFolderBackgroundColor", __color38);
            lightTheme.Add("NavigationBarTextColor", __color39);
            lightTheme.Add("SettingsPageBackgroundColor", __color40);
            lightTheme.Add("SettingsPageLabelColor", __color41);
            lightTheme.Add("SettingsPageTitleColor", __color42);
            lightTheme.Add("SettingsPageButtonBackgroundColor", __color43);
            lightTheme.Add("SettingsPageButtonTextColor", __color44);
            lightTheme.Add("SettingsPageButtonBorderColor", __color45);
            lightTheme.Add("SettingsPageModeColor", __color46);
            lightTheme.Add("PolicyNoteMessageColor", __color47);
            lightTheme.Add("PolicyNoteQuestionColor", __color48);
            lightTheme.Add("PolicyNoteCancelButtonBackgroundColor", __color49);
            lightTheme.Add("PolicyNoteCancelButtonBorderColor", __color50);
            lightTheme.Add("PolicyNoteCancelButtonTextColor", __color51);
            lightTheme.Add("ToolbarBackgroundColor", __color52);
        }
        
        private void __InitComponentRuntime() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(global::Obrabex.Mobile.Mail.UI.Styles.LightTheme));
        }
    }
}
