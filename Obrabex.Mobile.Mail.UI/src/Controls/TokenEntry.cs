/*
 * An Entry that reports token actions to a host. Calling code invokes FireProcessToken or
 * FireDeleteToken, ProcessToken handlers can veto a token by setting Cancel, and Clear raises
 * ClearText before it empties the text.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    public class TokenEntry : Entry
    {
        public event EventHandler<ProcessTokenEventArgs> ProcessToken;
        public event EventHandler DeleteToken;
        public event EventHandler ClearText;

        /// <summary>
        /// Because this hides Entry.TextChanged, handlers attached through an Entry reference get
        /// the base event, not this one.
        /// </summary>
        new public event EventHandler<TextChangedEventArgs> TextChanged;

        public void FireDeleteToken()
        {
            DeleteToken?.Invoke(this, EventArgs.Empty);
        }

        public bool FireProcessToken(string text)
        {
            ProcessTokenEventArgs args = new ProcessTokenEventArgs(text);
            ProcessToken?.Invoke(this, args);

            // Returns true unless a handler set Cancel, including when there are no handlers.
            return !args.Cancel;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            if (string.Equals(propertyName, TextProperty.PropertyName))
            {
                // The old value is always passed as null.
                TextChanged?.Invoke(this, new TextChangedEventArgs(null, Text));
            }

            base.OnPropertyChanged(propertyName);
        }

        public void Clear()
        {
            ClearText?.Invoke(this, EventArgs.Empty);
            Text = string.Empty;
        }
    }
}
