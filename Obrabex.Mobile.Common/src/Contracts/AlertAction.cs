/*
 * One button of an alert or action sheet: its text, its kind and what it does when tapped.
 */
using System;

namespace Obrabex.Mobile.Common.Contracts
{
    public class AlertAction
    {
        public AlertAction(string text, Action action = null) : this(text, ActionType.Default, action)
        {
        }

        public AlertAction(string text, ActionType type, Action action = null)
        {
            Text = text;
            Type = type;
            Action = action;
        }

        public string Text { get; }
        public ActionType Type { get; }
        public Action Action { get; }

        public void Invoke()
        {
            Action?.Invoke();
        }
    }
}
