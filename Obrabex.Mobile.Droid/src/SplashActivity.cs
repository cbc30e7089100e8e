/*
 * Serves as the launcher entry point and as the target for share, file-open and link intents, and
 * forwards each of them to MainActivity. On every resume it builds a new MainActivity intent with
 * the original action and MIME type. It then carries over the payload according to the action: the
 * data URI for view, the single stream URI for send, or a string array of stream URIs for
 * send-multiple. Because the activity keeps no history, it leaves the back stack once MainActivity
 * starts.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using AndroidX.AppCompat.App;

namespace Obrabex.Mobile.Droid
{
    // The filters accept shared images, videos and application files, .switch files matched by
    // MIME type or path, and auto-verified https links under two path prefixes.
    [Activity(Label = "Obrabex", Icon = "@drawable/icon", Theme = "@style/SplashTheme", MainLauncher = true, NoHistory = true)]
    [IntentFilter(new[] { Intent.ActionSendMultiple }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "image/*", Label = "Obrabex")]
    [IntentFilter(new[] { Intent.ActionSendMultiple }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "video/*", Label = "Obrabex")]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "image/*", Label = "Obrabex")]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "video/*", Label = "Obrabex")]
    [IntentFilter(new[] { Intent.ActionSend }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "application/*", Label = "Obrabex")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "application/octet-stream", DataPathPattern = ".*\\.switch")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault }, DataMimeType = "application/switch")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault }, DataHost = "*", DataMimeType = "*/*", DataScheme = ContentResolver.SchemeFile, DataPathPattern = ".*\\.switch")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault }, DataHost = "*", DataMimeType = "*/*", DataScheme = ContentResolver.SchemeContent, DataPathPattern = ".*\\.switch")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, AutoVerify = true, DataScheme = "https", DataHost = "viewer.example", DataPathPrefix = "/p/")]
    [IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, AutoVerify = true, DataScheme = "https", DataHost = "viewer.example", DataPathPrefix = "/package.aspx")]
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnResume()
        {
            base.OnResume();

            var mainIntent = new Intent(this, typeof(MainActivity));
            // Action and type are copied for every intent, including the plain launcher one, so
            // MainActivity receives the same action it would have been started with.
            mainIntent.SetAction(Intent.Action);
            mainIntent.SetType(Intent.Type);

            switch (Intent.Action)
            {
                case Intent.ActionView:
                    mainIntent.SetData(Intent.Data);
                    // This flag passes read access on the viewed URI on to MainActivity; otherwise
                    // a content URI granted only to this activity could not be read there.
                    mainIntent.AddFlags(ActivityFlags.GrantReadUriPermission);
                    break;

                case Intent.ActionSend:
                    // The cast gives null when the stream extra is missing or is not a URI, and
                    // MainActivity then receives no data.
                    var sentFile = Intent.GetParcelableExtra(Intent.ExtraStream) as Uri;
                    mainIntent.SetData(sentFile);
                    break;
                
                case Intent.ActionSendMultiple:
                    var sentFiles = Intent.GetParcelableArrayListExtra(Intent.ExtraStream);
                    if (sentFiles != null && sentFiles.Count > 0)
                    {
                        var uriListAsStrings = new List<string>();
                        foreach (var item in sentFiles)
                        {
                            // Items that are not URIs are skipped, so three shared parcelables of
                            // which two are URIs produce a two-element array.
                            if (item is Uri uri)
                            {
                                uriListAsStrings.Add(uri.ToString());
                            }
                        }
                        // No extra is added when the stream list is null or empty.
                        mainIntent.PutExtra("com.obrabex.switchdroid.uris", uriListAsStrings.ToArray());
                    }
                    break;
            }

            try
            {
                this.StartActivity(mainIntent);
            }
            catch (System.Exception)
            {
                // If starting the forwarded intent throws, MainActivity is opened with a bare
                // intent so the app still launches, though the shared content is lost.
                StartActivity(new Intent(this, typeof(MainActivity)));
            }
        }
    }
}
