using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public interface IComposeNavigationInfo
    {
        ComposeType Type { get; }

        object Hint { get; }

        IEnumerable<IMailAttachment> Attachments { get; }

        /// <summary>
        /// Gets the message that is replied to, forwarded or edited; null for a new message.
        /// </summary>
        Task<IMailMessage> GetSource();
    }
}
