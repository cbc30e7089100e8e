/*
 * Declares one asynchronous navigation to the first page, taking an optional untyped hint.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IAppStart
    {
        Task NavigateToFirstPage(object navHint = null);
    }
}
