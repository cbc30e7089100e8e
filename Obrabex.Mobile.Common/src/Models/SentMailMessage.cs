/*
 * A message on its way out: its content, what still has to happen to it (send, register the
 * package, delete the draft) and how many attempts have failed. It is kept in the outbox as JSON.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Common.Models
{
    public class SentMailMessage : ISentMailMessage
    {
        /// <summary>
        /// After this many failed attempts the message is shown as failed until its error is cleared.
        /// </summary>
        public const int MaxAttempts = 3;

        [JsonConstructor]
        private SentMailMessage()
        {
        }

        public SentMailMessage(IMailMessage content, SendType sendType = SendType.New)
        {
            Content = content;
            SendType = sendType;
        }

        [JsonProperty]
        public IMailMessage Content { get; private set; }
        public SendType SendType { get; set; }
        public string SourceId { get; set; }
        public string DraftMessageId { get; set; }
        public RegistrationInfo RegistrationInfo { get; set; }
        public IEnumerable<MailRecipient> Recipients { get; set; }
        public SentMailMessageState State { get; set; }
        public int Attempt { get; set; }

        [JsonIgnore]
        public bool NeedsSending => !State.HasFlag(SentMailMessageState.Sent);

        [JsonIgnore]
        public bool NeedsRegistering => RegistrationInfo != null && !State.HasFlag(SentMailMessageState.Registered);

        [JsonIgnore]
        public bool NeedsDraftDeleting => DraftMessageId != null && !State.HasFlag(SentMailMessageState.DraftDelete);

        [JsonIgnore]
        public bool IsCurrentlyActioning => State.HasFlag(SentMailMessageState.Actioning);

        [JsonIgnore]
        public bool IsSendComplete => !NeedsSending && !NeedsRegistering && !NeedsDraftDeleting;

        /// <summary>
        /// Some but not all of the steps are done.
        /// </summary>
        [JsonIgnore]
        public bool IsIncomplete => (State & ~SentMailMessageState.Actioning) != SentMailMessageState.None && !IsSendComplete;

        [JsonIgnore]
        public bool HasError => Attempt >= MaxAttempts;
    }
}
