/*
 * Clears the pull-to-refresh spinner whenever the page stops being busy.
 */
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfPullToRefresh.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
	// Learn more about making custom code visible in the Xamarin.Forms previewer
	// by visiting https://aka.ms/xamarinforms-previewer
	public partial class MessagesPage : Controls.MessagesContentPage
	{
		private SfPullToRefresh MessagesPullToRefresh => PullToRefresh;

		private void AddRefreshTrigger()
		{
			// A DataTrigger applies its setter only while IsBusy is false; when IsBusy turns true
			// again the setter is removed and IsRefreshing goes back to its own value.
			var trigger = new DataTrigger(typeof(SfPullToRefresh))
			{
				Binding = new Binding
				{
					Source = this,
					Path = nameof(IsBusy)
				},
				Value = false
			};

			var setter = new Setter
			{
				Property = SfPullToRefresh.IsRefreshingProperty,
				Value = false
			};

			trigger.Setters.Add(setter);
			MessagesPullToRefresh.Triggers.Add(trigger);
		}
	}
}
