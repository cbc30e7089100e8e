/*
 * Carries one string value to event handlers, which can set the inherited Cancel flag.
 */
using System.ComponentModel;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class ProcessTokenEventArgs : CancelEventArgs
    {
        public ProcessTokenEventArgs(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
