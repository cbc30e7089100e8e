/*
 * Runs Command when the element raises the event named EventName. The command gets
 * CommandParameter when one is set, else the event arguments, passed through Converter when one is
 * set.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Behaviors
{
    public class EventToCommandBehavior : BehaviorBase<View>
    {
        public static readonly BindableProperty EventNameProperty = BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior));
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));
        public static readonly BindableProperty CommandParameterProperty = BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));
        public static readonly BindableProperty ConverterProperty = BindableProperty.Create(nameof(Converter), typeof(IValueConverter), typeof(EventToCommandBehavior));

        /// <summary>
        /// The delegate that was subscribed, kept so the same instance can be removed on detach.
        /// </summary>
        private Delegate _handler;
        /// <summary>
        /// The event found on the runtime type of the attached view, reused on detach.
        /// </summary>
        private EventInfo _eventInfo;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        public IValueConverter Converter
        {
            get => (IValueConverter)GetValue(ConverterProperty);
            set => SetValue(ConverterProperty, value);
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            // EventName is read only here, so it must be set before the behavior is attached; an
            // unknown name throws ArgumentException and a null name throws as well.
            _eventInfo = bindable.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"EventToCommandBehavior: no event '{EventName}' on {bindable.GetType().Name}");
            // OnEvent takes (object, object), so CreateDelegate can bind it to any event delegate
            // with two reference-type parameters and a void return, such as EventHandler or
            // EventHandler<T>; other shapes make CreateDelegate throw.
            var method = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEvent));
            _handler = method.CreateDelegate(_eventInfo.EventHandlerType, this);
            _eventInfo.AddEventHandler(bindable, _handler);
        }

        protected override void OnDetachingFrom(View bindable)
        {
            // Removing the stored delegate unsubscribes exactly the handler added in OnAttachedTo.
            _eventInfo?.RemoveEventHandler(bindable, _handler);
            _handler = null;
            base.OnDetachingFrom(bindable);
        }

        private void OnEvent(object sender, object eventArgs)
        {
            // With no Command bound, events are ignored.
            if (Command == null)
            {
                return;
            }

            // The converter is called with target type object and with null parameter and culture,
            // so it must accept those nulls.
            var parameter = CommandParameter ?? (Converter != null
                ? Converter.Convert(eventArgs, typeof(object), null, null)
                : eventArgs);
            // CanExecute is checked on every event, so a command that cannot run is skipped
            // without notice.
            if (Command.CanExecute(parameter))
            {
                Command.Execute(parameter);
            }
        }
    }
}
