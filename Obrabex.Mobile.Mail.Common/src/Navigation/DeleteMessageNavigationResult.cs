/*
 * Result handed back after a delete, carrying the id of the deleted message.
 */
namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class DeleteMessageNavigationResult
    {
        public DeleteMessageNavigationResult(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }
}
