// Stand-in for Prism's ThreadOption (Prism.Core): where a subscriber of a PubSubEvent runs.
namespace Prism.Events
{
    public enum ThreadOption
    {
        PublisherThread,
        UIThread,
        BackgroundThread
    }
}
