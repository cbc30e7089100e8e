/*
 * Handles Android's application-restrictions-changed broadcast. It reads the app's current managed
 * restrictions from the RestrictionsManager, turns them into a ManagedConfiguration and passes
 * that to MainActivity.
 */
using Android.App;
using Android.Content;
using Obrabex.Mobile.Droid;
using Obrabex.Mobile.DeviceServices.Droid;

namespace Obrabex.Mobile.Droid
{
    [BroadcastReceiver(Enabled = true, Exported = false)]
    [IntentFilter(new[] { Intent.ActionApplicationRestrictionsChanged })]
    public class RestrictionsChangedBroadcastReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action != Intent.ActionApplicationRestrictionsChanged)
                return;

            var restrictionsManager = context.GetSystemService(Context.RestrictionsService) as RestrictionsManager;
            var appRestrictions = restrictionsManager?.ApplicationRestrictions as Android.OS.Bundle;

            // If the restrictions service or its bundle is unavailable, the broadcast is ignored
            // and MainActivity keeps its previous configuration.
            if (appRestrictions != null)
            {
                var config = ManagedConfiguration.CreateFromAppRestrictions(appRestrictions);
                MainActivity.SetManagedConfig(config);
            }
        }
    }
}
