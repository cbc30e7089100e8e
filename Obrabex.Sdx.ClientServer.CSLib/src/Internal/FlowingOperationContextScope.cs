using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// As <see cref="OperationContextScope"/>, but usable across awaits: the context of the scope is made current again
    /// when an awaited call continues (see <see cref="FlowingOperationContextScopeExtensions.ContinueOnScope{T}"/>),
    /// whichever thread it continues on. Dispose makes the previous context current.
    /// </summary>
    internal sealed class FlowingOperationContextScope : IDisposable
    {
        private readonly OperationContext _previous;
        private bool _disposed;

        public OperationContext Context { get; }

        public FlowingOperationContextScope(IContextChannel channel)
        {
            _previous = OperationContext.Current;
            Context = new OperationContext(channel);
            OperationContext.Current = Context;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            OperationContext.Current = _previous;
        }
    }

    internal static class FlowingOperationContextScopeExtensions
    {
        /// <summary>
        /// Awaits the task and continues with the context of the scope as the current one.
        /// </summary>
        public static ScopeAwaitable<T> ContinueOnScope<T>(this Task<T> task, FlowingOperationContextScope scope)
        {
            return new ScopeAwaitable<T>(task.GetAwaiter(), scope);
        }

        public readonly struct ScopeAwaitable<T> : INotifyCompletion
        {
            private readonly TaskAwaiter<T> _awaiter;
            private readonly FlowingOperationContextScope _scope;

            public ScopeAwaitable(TaskAwaiter<T> awaiter, FlowingOperationContextScope scope)
            {
                _awaiter = awaiter;
                _scope = scope;
            }

            public ScopeAwaitable<T> GetAwaiter() => this;

            public bool IsCompleted => _awaiter.IsCompleted;

            public void OnCompleted(Action continuation) => _awaiter.OnCompleted(continuation);

            public T GetResult()
            {
                OperationContext.Current = _scope.Context;
                return _awaiter.GetResult();
            }
        }
    }
}
