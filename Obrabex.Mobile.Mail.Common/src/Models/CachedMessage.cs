/*
 * Pairs a cached mail message with the state it was loaded in.
 */
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CachedMessage
    {
        public CachedMessage(IMailMessage message, CachedState loadedState)
        {
            Message = message;
            LoadedState = loadedState;
        }

        /// <summary>
        /// Fixed at construction, while Message can be replaced later.
        /// </summary>
        public CachedState LoadedState { get; }

        public IMailMessage Message { get; set; }

        /// <summary>
        /// Only CachedMailMessage instances get the resolver; any other message type is left
        /// unchanged.
        /// </summary>
        public void SetResolver(ICacheMailMessageAttachmentResolver resolver)
        {
            if(Message is CachedMailMessage m)
            {
                m.SetResolver(resolver);
            }
        }
    }
}
