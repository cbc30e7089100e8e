/*
 * Composer contract: a select handler for classifications, plus events raised before sending and
 * when sending with invalid recipients.
 */
using System;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IComposer : ISelectHandler<Classification, SelectClassificationEventArgs>
    {
        event EventHandler OnBeforeSending;
        event EventHandler SendingWithInvalidRecipients;
    }
}
