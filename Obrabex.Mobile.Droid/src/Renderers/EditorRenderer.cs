/*
 * Xamarin.Forms editor renderer whose native text box shows a Done action instead of a newline
 * key.
 */
using Android.Content;
using Android.Views.InputMethods;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.ExportRenderer(typeof(Xamarin.Forms.Editor), typeof(Obrabex.Mobile.Droid.Renderers.EditorRenderer))]
namespace Obrabex.Mobile.Droid.Renderers
{
    public class EditorRenderer : Xamarin.Forms.Platform.Android.EditorRenderer
    {
        public EditorRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Called by the base renderer to build each editor's native control.
        /// </summary>
        protected override FormsEditText CreateNativeControl()
        {
            // the IME Flags changes the enter key on a multiline editor to "Done" / "Confirm" instead of "\n"
            return new FormsEditText(Context) { ImeOptions = ImeAction.Done };
        }
    }
}
