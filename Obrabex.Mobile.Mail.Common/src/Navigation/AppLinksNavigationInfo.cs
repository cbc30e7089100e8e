/*
 * Navigation info with no data; its type alone carries the meaning.
 */
namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class AppLinksNavigationInfo
    {
    }
}
