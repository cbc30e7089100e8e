/*
 * Entry subclass that adds no members, so it behaves like Entry.
 */
namespace Obrabex.Mobile.Mail.UI.Controls
{
    using Xamarin.Forms;

    public class LoginEntry : Entry
    {
    }
}
