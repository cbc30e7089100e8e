/*
 * Extension method that asks the input method service to show the soft keyboard for a given text
 * view.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;

namespace Obrabex.Mobile.Droid.Services
{
    static class KeyboardManager
    {
        /// <summary>
        /// Shows the keyboard for the editor view.
        /// </summary>
        internal static void ShowKeyboard(this TextView inputView)
        {
            if (inputView == null)
            {
                // A null view is a caller error and throws, while a missing input method service
                // just returns quietly.
                throw new ArgumentNullException(nameof(inputView), "inputView must be set before the keyboard can be shown.");
            }

            using var inputMethodManager = (InputMethodManager)inputView.Context.GetSystemService(Context.InputMethodService);
            if (inputMethodManager == null)
            {
                return;
            }

            // Implicit asks for the keyboard as an indirect request rather than a direct user one.
            inputMethodManager.ShowSoftInput(inputView, ShowFlags.Implicit);
        }
    }
}
