/*
 * The pages of the app guide popup, in tour order: WelcomePage opens the whole tour, the others
 * open a single topic.
 */
namespace Obrabex.Mobile.Mail.ViewModels.Models
{
    public enum AppGuidePopupPages
    {
        WelcomePage,
        ReadPage,
        SendPage,
        RevokePage
    }
}
