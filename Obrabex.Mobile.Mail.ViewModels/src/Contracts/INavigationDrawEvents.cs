/*
 * Raised by a view model shown in a drawer (the folder flyout, the move-message drawer) to close it.
 */
using System;

namespace Obrabex.Mobile.Mail.ViewModels.Contracts
{
    public interface INavigationDrawEvents
    {
        event EventHandler CloseDraw;
    }
}
