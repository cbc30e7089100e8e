/*
 * Builds a new MSAL public client for Microsoft work-account sign-in on every call.
 */
using Android.App;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Services;
using Microsoft.Identity.Client;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Droid.Services
{
    public class AndroidMSALAuthenticationProvider : BaseMSALAuthenticationProvider
    {
        public override IPublicClientApplication GetProvider()
        {
            var options = new PublicClientApplicationOptions
            {
                ClientId = "YOUR_CLIENT_ID",
            };

            // The parent is passed as a delegate, so the current activity is read when MSAL needs
            // one, not when the client is built.
            var provider = PublicClientApplicationBuilder.CreateWithApplicationOptions(options)
                .WithParentActivityOrWindow(() => Platform.CurrentActivity)
                .Build();
            return provider;
        }
    }
}
