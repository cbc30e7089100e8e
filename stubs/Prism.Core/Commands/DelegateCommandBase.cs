// Stand-in for Prism's DelegateCommandBase (Prism.Core): an ICommand whose CanExecuteChanged is raised on
// the thread that created it, by RaiseCanExecuteChanged or when an observed property changes.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Threading;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null)
                return;
            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);

        void ICommand.Execute(object parameter) => Execute(parameter);

        protected abstract bool CanExecute(object parameter);

        protected abstract void Execute(object parameter);

        // () => Property: listens to PropertyChanged of the object that owns the property.
        protected void ObservesPropertyInternal<T>(Expression<Func<T>> propertyExpression)
        {
            // Only the owner of the last member is observed, so for () => Model.Name a new Model
            // object is not picked up, while Prism follows each object along the path.
            var member = (MemberExpression)propertyExpression.Body;
            var owner = member.Expression == null ? null
                : Expression.Lambda(member.Expression).Compile().DynamicInvoke() as INotifyPropertyChanged;
            if (owner == null)
                return;
            var name = member.Member.Name;
            // Observing the same property twice adds a second handler here, while Prism throws
            // ArgumentException.
            owner.PropertyChanged += (s, e) =>
            {
                if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == name)
                    RaiseCanExecuteChanged();
            };
        }
    }
}
