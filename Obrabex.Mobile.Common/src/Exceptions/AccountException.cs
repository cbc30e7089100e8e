/*
 * Defines an account error that keeps a message for users and falls back to a caller's default
 * when that message is blank.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception raised by the <see cref="IAccountManager"/>
    /// </summary>
    public class AccountException : MobileCoreException
    {
        public AccountException(string message)
            : this(message, null)
        {
        }

        public AccountException(string message, Exception inner)
            : base(message, inner)
        {
            // Starts UiMessage as the given message; because the setter is public, callers can
            // replace it later.
            UiMessage = message;
        }

        public string UiMessage { get; set; }

        public string GetUiMessageFromAccountException(string defaultMessage)
        {
            // Whitespace-only text counts as missing: a UiMessage of "  " returns defaultMessage.
            if (!string.IsNullOrWhiteSpace(UiMessage))
            {
                return UiMessage;
            }

            return defaultMessage;
        }
    }
}
