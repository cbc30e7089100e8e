/*
 * Event arguments that carry no data beyond those of EventArgs.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class LifetimeEventArgs : EventArgs
    {
    }
}
