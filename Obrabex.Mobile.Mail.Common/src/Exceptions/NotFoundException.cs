using System;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    /// <summary>
    /// A mailbox item or folder was not found on the server.
    /// </summary>
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
