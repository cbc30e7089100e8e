/*
 * Raised when credentials are wrong or cannot be loaded or saved. ErrorCode is one of
 * CredentialExceptionErrorCodes (or ExceptionCode).
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class CredentialException : MobileCoreException
    {
        public CredentialException(int errorCode, string message) : this(errorCode, message, null)
        {
        }

        public CredentialException(int errorCode, string message, Exception inner) : base(message, inner)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }
    }
}
