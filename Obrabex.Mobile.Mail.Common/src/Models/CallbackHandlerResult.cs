/*
 * Reports whether the callback with the given id succeeded.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CallbackHandlerResult
    {
        public Guid Id { get; set; }

        public bool Success { get; set; }
    }
}
