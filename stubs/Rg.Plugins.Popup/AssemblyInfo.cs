// Stand-in for Rg.Plugins.Popup: XAML finds PopupPage through the xmlns http://rotorgames.com.
using Xamarin.Forms;

[assembly: XmlnsDefinition("http://rotorgames.com", "Rg.Plugins.Popup.Pages")]
