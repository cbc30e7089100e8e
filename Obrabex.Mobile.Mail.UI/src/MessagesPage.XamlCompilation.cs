using Prism.Mvvm;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Obrabex.Mobile.Mail.UI.Controls;

namespace Obrabex.Mobile.Mail.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MessagesPage : MessagesContentPage
	{
	}
}
