/*
 * An e-mail address with an optional display name. Two recipients are equal when their addresses
 * match without regard to case.
 */
using System;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Common.Models
{
    public class MailRecipient
    {
        public MailRecipient(string address) : this(address, null)
        {
        }

        /// <summary>
        /// Json.NET builds recipients read from JSON through this constructor; Tag is left out of
        /// JSON, so it always comes back null.
        /// </summary>
        [JsonConstructor]
        public MailRecipient(string address, string displayName) : this(address, displayName, false, null)
        {
        }

        public MailRecipient(string address, string displayName, bool isGroup, object tag)
        {
            Address = address;
            DisplayName = displayName;
            IsGroup = isGroup;
            Tag = tag;
        }

        /// <summary>
        /// A missing display name falls back to the address.
        /// </summary>
        public static MailRecipient Create(string address, string displayName, bool isGroup = false)
        {
            return new MailRecipient(address, string.IsNullOrEmpty(displayName) ? address : displayName, isGroup, null);
        }

        public string Address { get; }
        public string DisplayName { get; }
        public bool IsGroup { get; }

        [JsonIgnore]
        public object Tag { get; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? Address : $"{DisplayName} <{Address}>";
        }

        public override bool Equals(object obj)
        {
            return obj is MailRecipient other && string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Lower-cases the address so recipients equal under Equals get the same hash; a null
            // address hashes to 0.
            return Address?.ToLowerInvariant().GetHashCode() ?? 0;
        }
    }
}
