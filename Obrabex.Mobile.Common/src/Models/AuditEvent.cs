/*
 * Describes one audit entry: the preformatted event text, its UTC time and its type are fixed at
 * construction, while the client label, location and extra details are set afterwards and may stay
 * null.
 */
using System;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Common.Models
{
    public class AuditEvent
    {
        public AuditEvent(string formattedEvent, DateTime timeUtc, EventType eventType)
        {
            Event = formattedEvent;
            TimeUtc = timeUtc;
            EventType = eventType;
        }

        // Event is a formatted string rather than an object.
        public string Event { get; }

        public DateTime TimeUtc { get; }
        public EventType EventType{ get; }

        public string ClientLabel { get; set; }

        public GeolocationInfo GeolocationInfo { get; set; }

        public ExtraInfo ExtraInfo { get; set; }
    }

    /// <summary>
    /// Flat bag of optional message details; its two DateTime fields stay at DateTime.MinValue if
    /// never set.
    /// </summary>
    public class ExtraInfo
    {
        public string Classification { get; set; }
        public string Subject { get; set; }
        public DateTime NotValidBeforeUtc { get; set; }
        public DateTime NotValidAfterUtc { get; set; }
        public string[] RecipientList { get; set; }
        public string FederationSubject { get; set; }
        public string TrustNetwork { get; set; }
        public string PreviousAction { get; set; }
        public string NewAction { get; set; }
    }
}
