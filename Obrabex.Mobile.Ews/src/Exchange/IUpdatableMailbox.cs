using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// A mailbox that keeps its folders in step with the server.
    /// </summary>
    public interface IUpdatableMailbox : IMailbox
    {
    }
}
