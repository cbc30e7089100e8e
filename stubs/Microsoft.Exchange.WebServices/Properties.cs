// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): ids, property definitions,
// property sets and the schemas that name the properties of items and folders.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    /// <summary>
    /// Only UniqueId is held; EWS item and folder ids also carry a ChangeKey, which this stub
    /// neither stores nor compares.
    /// </summary>
    public abstract class ServiceId
    {
        protected ServiceId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; }

        public override bool Equals(object obj) => obj is ServiceId other && other.GetType() == GetType() && Equals(other.ToString(), ToString());

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() => UniqueId ?? string.Empty;
    }

    public class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : base(uniqueId)
        {
        }

        public static implicit operator ItemId(string uniqueId) => new ItemId(uniqueId);
    }

    public class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : base(uniqueId)
        {
        }

        public FolderId(WellKnownFolderName folderName) : base(null)
        {
            FolderName = folderName;
        }

        public WellKnownFolderName? FolderName { get; }

        public override string ToString() => UniqueId ?? FolderName.ToString();

        public static implicit operator FolderId(string uniqueId) => new FolderId(uniqueId);

        public static implicit operator FolderId(WellKnownFolderName folderName) => new FolderId(folderName);
    }

    public abstract class PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            Tag = tag;
            MapiType = mapiType;
        }

        /// <summary>A named property; of the InternetHeaders set it is the message header of that name.</summary>
        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, string name, MapiPropertyType mapiType)
        {
            PropertySet = propertySet;
            Name = name;
            MapiType = mapiType;
        }

        public int? Tag { get; }

        public DefaultExtendedPropertySet? PropertySet { get; }

        public string Name { get; }

        public MapiPropertyType MapiType { get; }

        public override bool Equals(object obj) => obj is ExtendedPropertyDefinition other && other.Tag == Tag && other.PropertySet == PropertySet && other.Name == Name && other.MapiType == MapiType;

        public override int GetHashCode() => (Tag ?? Name?.GetHashCode() ?? 0) * 31 + (int)MapiType;

        public static bool operator ==(ExtendedPropertyDefinition a, ExtendedPropertyDefinition b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(ExtendedPropertyDefinition a, ExtendedPropertyDefinition b) => !(a == b);
    }

    public class ExtendedProperty
    {
        internal ExtendedProperty(ExtendedPropertyDefinition propertyDefinition, object value)
        {
            PropertyDefinition = propertyDefinition;
            Value = value;
        }

        public ExtendedPropertyDefinition PropertyDefinition { get; }

        public object Value { get; }
    }

    public class ExtendedPropertyCollection : IEnumerable<ExtendedProperty>
    {
        internal readonly List<ExtendedProperty> Items = new List<ExtendedProperty>();

        public IEnumerator<ExtendedProperty> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The properties a request loads: IdOnly and the listed ones, or all first class properties.</summary>
    public class PropertySet : IEnumerable<PropertyDefinitionBase>
    {
        private readonly List<PropertyDefinitionBase> _properties = new List<PropertyDefinitionBase>();

        public PropertySet() : this(BasePropertySet.IdOnly)
        {
        }

        public PropertySet(BasePropertySet basePropertySet, IEnumerable<PropertyDefinitionBase> additionalProperties = null)
        {
            BasePropertySet = basePropertySet;
            _properties.AddRange(additionalProperties ?? Enumerable.Empty<PropertyDefinitionBase>());
        }

        public BasePropertySet BasePropertySet { get; }

        public void Add(PropertyDefinitionBase property) => _properties.Add(property);

        public IEnumerator<PropertyDefinitionBase> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Internal here, so code outside this library cannot name it; in EWS,
        /// PropertySet.FirstClassProperties and PropertySet.IdOnly are public static members.
        /// </summary>
        internal static readonly PropertySet FirstClassProperties = new PropertySet(BasePropertySet.FirstClassProperties);

        internal bool Includes(PropertyDefinitionBase property) => BasePropertySet == BasePropertySet.FirstClassProperties && property is PropertyDefinition || _properties.Contains(property);
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition IsDraft = new PropertyDefinition("IsDraft");
        public static readonly PropertyDefinition Importance = new PropertyDefinition("Importance");
        public static readonly PropertyDefinition Preview = new PropertyDefinition("Preview");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
        public static readonly PropertyDefinition InReplyTo = new PropertyDefinition("InReplyTo");
        public static readonly PropertyDefinition InternetMessageHeaders = new PropertyDefinition("InternetMessageHeaders");
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body");
        public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody");
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition IsRead = new PropertyDefinition("IsRead");
        public static readonly PropertyDefinition Sender = new PropertyDefinition("Sender");
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients");
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("CcRecipients");
        public static readonly PropertyDefinition BccRecipients = new PropertyDefinition("BccRecipients");
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition WellKnownFolderName = new PropertyDefinition("WellKnownFolderName");
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId");
        public static readonly PropertyDefinition FolderClass = new PropertyDefinition("FolderClass");
        public static readonly PropertyDefinition UnreadCount = new PropertyDefinition("UnreadCount");
        public static readonly PropertyDefinition TotalCount = new PropertyDefinition("TotalCount");
        public static readonly PropertyDefinition ChildFolderCount = new PropertyDefinition("ChildFolderCount");
    }
}
