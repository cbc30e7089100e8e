using System;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    /// <summary>
    /// The server has no mailbox for the user.
    /// </summary>
    public class MailboxDoesNotExistException : MailboxException
    {
        public MailboxDoesNotExistException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
