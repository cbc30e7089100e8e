using FFImageLoading.Forms;
using Prism.Mvvm;
using Syncfusion.ListView.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Extensions;

namespace Obrabex.Mobile.Mail.UI
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MessagesPage : MessagesContentPage
	{
	}
}
