/*
 * Keeps outgoing messages in an in-memory list and reports additions and removals through
 * ChangeHandler. Save, Update, Get and ClearErrorStatus find messages by Content.Id. The string
 * overload of Remove matches SourceId instead, so the two ids cannot be swapped for each other.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Messaging;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    class TestOutbox : IOutbox
    {
        private readonly List<ISentMailMessage> _outbox = new();

        public IEnumerable<ISentMailMessage> GetAll()
        {
            // Returns the live list rather than a copy, so later changes show through it.
            return _outbox;
        }

        public void Remove(ISentMailMessage message)
        {
            if (_outbox.Contains(message))
            {
                _outbox.Remove(message);
                ChangeHandler?.Invoke(new MailboxEvent(message.Content, FolderChangeEventType.Removed));
            }
        }

        public void Remove(string messageId)
        {
            ISentMailMessage foundMessage = _outbox.FirstOrDefault(m => m.SourceId == messageId);

            if (foundMessage != null)
            {
                _outbox.Remove(foundMessage);
                ChangeHandler?.Invoke(new MailboxEvent(foundMessage.Content, FolderChangeEventType.Removed));
            }
        }

        public async Task Save(ISentMailMessage message)
        {
            // Save goes through Update, so a message whose Content.Id is already present replaces
            // the old entry, yet an Added event is still raised.
            await Update(message);

            ChangeHandler?.Invoke(new MailboxEvent(message.Content, FolderChangeEventType.Added));
        }

        public Task Update(ISentMailMessage message)
        {
            // FindIndex returns -1 when no entry has the same Content.Id, and that case falls
            // through to appending.
            int index = _outbox.FindIndex(x => x.Content.Id == message.Content.Id);

            if (index >= 0)
            {
                _outbox[index] = message;
            }
            else
            {
                _outbox.Add(message);
            }

            return Task.CompletedTask;
        }

        public Task ClearErrorStatus(string messageId)
        {
            var message = _outbox.FirstOrDefault(x => x.Content.Id == messageId);

            if (message != default)
            {
                // Only the retry counter is reset; no change event is raised.
                message.Attempt = 0;
            }

            return Task.CompletedTask;
        }

        public ISentMailMessage Get(string messageId)
        {
            return _outbox.FirstOrDefault(x => x.Content.Id == messageId);
        }

        public Action<MailboxEvent> ChangeHandler { get; set; }
    }
}
