/*
 * Wraps an exception in EventArgs so that handlers can read it from the public readonly
 * AccessException field.
 */
using Obrabex.Mobile.Mail.Common.Models;
using System;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class MessageAccessErrorEventArgs : EventArgs
    {
        public readonly Exception AccessException;

        public MessageAccessErrorEventArgs(Exception exception)
        {
            this.AccessException = exception;
        }
    }
}
