// Stand-in for Prism's PubSubEvent (Prism.Core): an event without payload.
using System;

namespace Prism.Events
{
    public class PubSubEvent : EventBase
    {
        public SubscriptionToken Subscribe(Action action) => Subscribe(action, ThreadOption.PublisherThread);

        public virtual SubscriptionToken Subscribe(Action action, ThreadOption threadOption) => InternalSubscribe(_ => action(), threadOption);

        public virtual void Publish() => InternalPublish(null);
    }
}
