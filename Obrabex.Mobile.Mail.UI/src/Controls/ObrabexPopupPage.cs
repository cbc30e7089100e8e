/*
 * Base popup type deriving from PopupPage, adding no behaviour of its own.
 */
namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ObrabexPopupPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public ObrabexPopupPage()
        {
        }
    }
}
