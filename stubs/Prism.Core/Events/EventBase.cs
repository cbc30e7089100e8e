// Stand-in for Prism's EventBase (Prism.Core): the subscriber list of one event. UIThread subscribers run
// through Device.BeginInvokeOnMainThread, BackgroundThread ones on the thread pool, the rest at once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Events
{
    public abstract class EventBase
    {
        /// <summary>
        /// Subscribers are held by strong references, while Prism by default keeps only weak ones
        /// and drops those collected.
        /// </summary>
        private readonly List<KeyValuePair<SubscriptionToken, Action<object>>> _subscriptions = new List<KeyValuePair<SubscriptionToken, Action<object>>>();

        protected SubscriptionToken InternalSubscribe(Action<object> action, ThreadOption threadOption)
        {
            Action<object> subscriber = action;
            if (threadOption == ThreadOption.UIThread)
                subscriber = payload => Device.BeginInvokeOnMainThread(() => action(payload));
            else if (threadOption == ThreadOption.BackgroundThread)
                subscriber = payload => Task.Run(() => action(payload));

            var token = new SubscriptionToken();
            lock (_subscriptions)
                _subscriptions.Add(new KeyValuePair<SubscriptionToken, Action<object>>(token, subscriber));
            return token;
        }

        protected void InternalPublish(object payload)
        {
            KeyValuePair<SubscriptionToken, Action<object>>[] subscriptions;
            lock (_subscriptions)
                subscriptions = _subscriptions.ToArray();
            foreach (var subscription in subscriptions)
                subscription.Value(payload);
        }

        public virtual void Unsubscribe(SubscriptionToken token)
        {
            lock (_subscriptions)
                _subscriptions.RemoveAll(s => s.Key == token);
        }
    }
}
