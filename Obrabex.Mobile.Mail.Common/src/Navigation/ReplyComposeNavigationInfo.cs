using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Reply to, reply to all of, or forward a message that is open.
    /// </summary>
    public class ReplyComposeNavigationInfo : IComposeNavigationInfo
    {
        private readonly IMailMessage _source;

        public ReplyComposeNavigationInfo(ComposeType type, IMailMessage source)
        {
            Type = type;
            _source = source;
        }

        public ComposeType Type { get; }

        public object Hint => null;

        public IEnumerable<IMailAttachment> Attachments => null;

        public Task<IMailMessage> GetSource() => Task.FromResult(_source);
    }
}
