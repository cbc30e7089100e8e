using System;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    /// <summary>
    /// The mailbox could not be reached or read.
    /// </summary>
    public class MailboxException : Exception
    {
        public MailboxException(string message) : base(message)
        {
        }

        public MailboxException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
