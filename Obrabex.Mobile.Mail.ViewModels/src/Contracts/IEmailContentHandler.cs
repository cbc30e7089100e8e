/*
 * Takes the links the user follows in a message body.
 */
namespace Obrabex.Mobile.Mail.ViewModels.Contracts
{
    public interface IEmailContentHandler
    {
        /// <summary>Handles the url; true when the web view must not load it itself.</summary>
        bool HandleUrl(string url);
    }
}
