/*
 * What the sign-in page's web view (SSO) reports to its view model.
 */
namespace Obrabex.Mobile.Mail.ViewModels.Contracts
{
    public interface ILoginCallback
    {
        /// <summary>The web view has loaded a page.</summary>
        void Navigated();

        /// <summary>The sign-in flow ended with the given token.</summary>
        void NavigationFinished(string token);

        /// <summary>The user left the web view.</summary>
        void NavigationAborted();
    }
}
