/*
 * Turns the Completed event of an Entry into a call of the OnCompleted command, which binds
 * against the binding context that the base class copies from the entry.
 */
using System;
using Xamarin.Forms;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.UI.Behaviors
{
    public class EntryCompletedBehaviour : BehaviorBase<Entry>
    {
        public static readonly BindableProperty OnCompletedProperty = BindableProperty.Create(nameof(OnCompleted),
                                                                                               typeof(ICommand),
                                                                                               typeof(EntryCompletedBehaviour),
                                                                                               null);

        public ICommand OnCompleted
        {
            get
            {
                return (ICommand)GetValue(OnCompletedProperty);
            }
            private set
            {
                SetValue(OnCompletedProperty, value);
            }
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            base.OnAttachedTo(bindable);
            // Subscribed after base.OnAttachedTo, so AssociatedObject and the binding context are
            // already set; the matching removal on detach means the entry no longer holds this
            // handler.
            bindable.Completed += OnCompletedEvent;
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.Completed -= OnCompletedEvent;
        }

        private void OnCompletedEvent(Object sender, EventArgs e)
        {
            // Runs the command with a null parameter and does not consult CanExecute; with no
            // command set, completing the entry does nothing.
            OnCompleted?.Execute(null);
        }
    }
}
