/*
 * Declares a single LifetimeChanged event carrying LifetimeEventArgs.
 */
using System;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface ILifetime
    {
        event EventHandler<LifetimeEventArgs> LifetimeChanged;
    }
}
