// Stand-in for Android.App.Dialog and AlertDialog (+Builder) (Mono.Android). A shown dialog goes on the
// stand-in screen: the launcher prints its title, message, field and buttons and taps them.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Views;

namespace Android.App
{
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public string Title { get; private set; }

        public bool IsShowing => ActivityThread.Dialogs.Contains(this);

        public void SetTitle(string title) => Title = title;

        /// <summary>
        /// The setting is ignored in this stub; on Android it decides whether a touch outside the
        /// dialog's window cancels it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel)
        {
        }

        public void Show()
        {
            if (!IsShowing)
            {
                ActivityThread.Dialogs.Add(this);
            }
        }

        public void Dismiss() => ActivityThread.Dialogs.Remove(this);

        public event EventHandler CancelEvent;

        public void Cancel()
        {
            Dismiss();
            CancelEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class AlertDialog : Dialog
    {
        /// <summary>Positive, negative and neutral buttons (DialogInterface.BUTTON_*), in that order.</summary>
        internal readonly SortedDictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> Buttons =
            new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>(Comparer<int>.Create((a, b) => b.CompareTo(a)));

        public string Message { get; private set; }

        internal View View { get; private set; }

        internal string[] Items { get; set; }

        internal EventHandler<DialogClickEventArgs> ItemsHandler { get; set; }

        public void SetMessage(string message) => Message = message;

        public void SetView(View view) => View = view;

        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => Buttons[-1] = (text, handler);

        /// <summary>A tap on a button or list item: its handler runs and the dialog closes.</summary>
        internal void Click(int which)
        {
            var handler = which < 0 ? Buttons[which].Handler : ItemsHandler;
            Dismiss();
            handler?.Invoke(this, new DialogClickEventArgs(which));
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                _dialog.SetTitle(title);
                return this;
            }

            public Builder SetMessage(string message)
            {
                _dialog.SetMessage(message);
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.Buttons[-1] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.Buttons[-2] = (text, handler);
                return this;
            }

            public Builder SetItems(string[] items, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.Items = items;
                _dialog.ItemsHandler = handler;
                return this;
            }

            /// <summary>
            /// Each call returns the same dialog the builder filled; Android's Create builds a new
            /// AlertDialog every time.
            /// </summary>
            public AlertDialog Create() => _dialog;
        }
    }
}
