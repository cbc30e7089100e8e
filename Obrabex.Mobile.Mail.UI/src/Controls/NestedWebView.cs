/*
 * Adds nothing to WebView, but its own type lets code tell it apart.
 */
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class NestedWebView : WebView
    {
    }
}
