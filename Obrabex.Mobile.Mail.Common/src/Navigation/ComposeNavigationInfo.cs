/*
 * Gives the compose page a new message with no source message, so GetSource completes at once with
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Hints;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Compose a new message, with the files of a start hint attached when there is one.
    /// </summary>
    public class ComposeNavigationInfo : IComposeNavigationInfo
    {
        public ComposeNavigationInfo(AttachFilesStartupHint hint = null)
        {
            Hint = hint;
            // Each path gets a fresh 32-hex-digit id (Guid format N, no hyphens); with no hint or
            // no paths, Attachments is null, not an empty list.
            Attachments = hint?.FilePaths?.Select(path => (IMailAttachment)new FileSystemAttachment(Guid.NewGuid().ToString("N"), path)).ToList();
        }

        public ComposeType Type => ComposeType.New;

        public object Hint { get; }

        public IEnumerable<IMailAttachment> Attachments { get; }

        public Task<IMailMessage> GetSource() => Task.FromResult<IMailMessage>(null);
    }
}
