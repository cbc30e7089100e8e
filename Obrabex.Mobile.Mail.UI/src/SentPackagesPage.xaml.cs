/*
 * Shows a Xamarin.Forms page with a message list that re-runs the list's refresh command whenever
 * the app theme changes, but only while the page is visible. Appearing subscribes to theme changes
 * and disappearing unsubscribes. Selection is cleared on appearing for Android and on disappearing
 * for iOS.
 */
using System;
using System.Diagnostics;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Prism.Ioc;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Obrabex.Mobile.Mail.UI
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SentPackagesPage : ContentPage
    {
        public SentPackagesPage()
        {
            this.InitializeComponent();
            // An empty title makes pages pushed from here show no text beside their back arrow.
            NavigationPage.SetBackButtonTitle(this, string.Empty);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The removal in OnDisappearing keeps repeated appearances from stacking handlers.
            Application.Current.RequestedThemeChanged += RefreshMessageList;

            if (Device.RuntimePlatform == "Android" && MessageList.SelectedItem != null)
            {
                this.MessageList.SelectedItem = null;
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            Application.Current.RequestedThemeChanged -= RefreshMessageList;

            if (Device.RuntimePlatform == "iOS" && this.MessageList.SelectedItem != null)
            {
                // Only null-reference exceptions whose stack trace names
                // ContextActionsCell.get_ScrollDelegate are logged and swallowed; others
                // propagate.
                try
                {
                    this.MessageList.SelectedItem = null;
                }
                catch (NullReferenceException e) when (e.StackTrace.Contains("ContextActionsCell.get_ScrollDelegate"))
                {
                    ContainerLocator.Container.Resolve<ILogger>()
                        .LogError(CoreLoggingEventCodes.ContextActionsCellThrewNullRef, e, "Null ref exception caused by " + e.Source);
                    //No-op
                }
            }
        }

        private void RefreshMessageList(object sender, AppThemeChangedEventArgs e)
        {
            // If no refresh command is bound, nothing happens.
            MessageList.RefreshCommand?.Execute(null);
        }
    }
}
