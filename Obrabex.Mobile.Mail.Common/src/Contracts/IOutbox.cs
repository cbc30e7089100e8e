/*
 * Local store of messages waiting to be sent, addressed by message id. ChangeHandler is a single
 * callback slot, which OutboxFolder fills so that outbox changes are published as folder events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Messaging;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IOutbox
    {
        Task Save(ISentMailMessage message);
        Task Update(ISentMailMessage message);
        IEnumerable<ISentMailMessage> GetAll();
        ISentMailMessage Get(string messageId);
        void Remove(ISentMailMessage message);
        void Remove(string messageId);
        Task ClearErrorStatus(string messageId);
        Action<MailboxEvent> ChangeHandler { get; set; }
    }
}
