/*
 * Declares a single AppOpened event using the plain EventHandler delegate.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IMailLifetime
    {
        event EventHandler AppOpened;
    }
}
