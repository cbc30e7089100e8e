using Obrabex.Mobile.Common.Contracts;
using Prism.Events;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// The properties of a sent package have changed.
    /// </summary>
    public class SentPackageChangeEvent : PubSubEvent<ISentPackage>
    {
    }
}
