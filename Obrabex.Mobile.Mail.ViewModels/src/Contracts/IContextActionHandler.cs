/*
 * The context (swipe, long-press) actions that a list item hands to the view model of its list.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.ViewModels.Contracts
{
    public interface IContextActionHandler<in T>
    {
        Task MarkItem(T item, bool isRead);

        Task MoveItem(T item);

        Task RemoveItem(T item);

        Task RetryItem(T item);
    }
}
