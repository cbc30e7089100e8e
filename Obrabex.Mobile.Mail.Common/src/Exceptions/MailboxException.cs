using System;
using Obrabex.Mobile.Common.Exceptions;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    /// <summary>
    /// The mailbox could not be reached or read.
    /// </summary>
    public class MailboxException : MobileCoreException
    {
        public MailboxException(string message) : base(message)
        {
        }

        public MailboxException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
