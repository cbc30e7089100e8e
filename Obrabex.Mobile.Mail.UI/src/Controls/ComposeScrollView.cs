/*
 * Each scroll request made in code, hooked in the constructor, pulses ManualScroll true then
 * false, and bindings see it through ManualScrollProperty.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ComposeScrollView : ScrollView
    {
        public ComposeScrollView()
        {
            ScrollToRequested += OnScrollToRequested;
        }

        async void OnScrollToRequested(object sender, ScrollToRequestedEventArgs e)
        {
            ManualScroll = true;
            // The handler returns here, and each request's reset runs after its own delay.
            await Task.Delay(TimeSpan.FromMilliseconds(300));
            ManualScroll = false;
        }

        public bool ManualScroll
        {
            get { return (bool)GetValue(ManualScrollProperty); }
            set { SetValue(ManualScrollProperty, value); }
        }

        /// <summary>
        /// Starts false, so the flag stays down until a request arrives.
        /// </summary>
        public static BindableProperty ManualScrollProperty = BindableProperty.Create("ManualScroll", typeof(bool), typeof(ComposeScrollView), false, BindingMode.OneWay);
    }
}
