// Stand-in for Prism's PubSubEvent<TPayload> (Prism.Core): an event with a payload.
using System;

namespace Prism.Events
{
    public class PubSubEvent<TPayload> : EventBase
    {
        public SubscriptionToken Subscribe(Action<TPayload> action) => Subscribe(action, ThreadOption.PublisherThread);

        public virtual SubscriptionToken Subscribe(Action<TPayload> action, ThreadOption threadOption) => InternalSubscribe(p => action((TPayload)p), threadOption);

        public virtual void Publish(TPayload payload) => InternalPublish(payload);
    }
}
