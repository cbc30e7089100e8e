// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): items (messages), their
// addresses, headers, bodies and attachments, read from and written to the local store as MIME (extended properties
// of the InternetHeaders set as message headers).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MimeKit;

namespace Microsoft.Exchange.WebServices.Data
{
    public class Item
    {
        internal readonly Dictionary<PropertyDefinitionBase, object> Values = new Dictionary<PropertyDefinitionBase, object>();
        private PropertySet _loaded = PropertySet.FirstClassProperties;

        internal Item(ExchangeService service)
        {
            Service = service;
        }

        internal ExchangeService Service { get; }

        public ItemId Id { get; private set; }

        public string ItemClass => Get<string>(ItemSchema.ItemClass);

        public string Subject
        {
            get => Get<string>(ItemSchema.Subject);
            set => Values[ItemSchema.Subject] = value;
        }

        public DateTime DateTimeReceived => Get<DateTime>(ItemSchema.DateTimeReceived);

        public bool IsDraft => Get<bool>(ItemSchema.IsDraft);

        public MessageBody Body
        {
            get => Get<MessageBody>(ItemSchema.Body);
            set => Values[ItemSchema.Body] = value;
        }

        public AttachmentCollection Attachments { get; private set; } = new AttachmentCollection();

        public ExtendedPropertyCollection ExtendedProperties { get; } = new ExtendedPropertyCollection();

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            ExtendedProperties.Items.RemoveAll(p => p.PropertyDefinition == extendedPropertyDefinition);
            ExtendedProperties.Items.Add(new ExtendedProperty(extendedPropertyDefinition, value));
        }

        /// <summary>
        /// A property that was not loaded or has no value reads as the type's default here (null,
        /// false, DateTime.MinValue); EWS throws ServiceObjectPropertyException when a property
        /// that was not loaded is read.
        /// </summary>
        protected T Get<T>(PropertyDefinitionBase property) => Values.TryGetValue(property, out var value) && value is T t ? t : default;

        /// <summary>False when the property was not loaded or has no value.</summary>
        public bool TryGetProperty<T>(PropertyDefinitionBase propertyDefinition, out T propertyValue)
        {
            propertyValue = default;

            if (!_loaded.Includes(propertyDefinition) || !Values.TryGetValue(propertyDefinition, out var value) || !(value is T t))
            {
                return false;
            }

            propertyValue = t;
            return true;
        }

        public Task Load() => Load(PropertySet.FirstClassProperties);

        public async Task Load(PropertySet propertySet)
        {

            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                Fill(Find(StoreAccount.Open(Service), Id), propertySet);
            }
        }

        public async Task Delete(DeleteMode deleteMode)
        {

            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(Service);
                var item = Find(account, Id);
                var deletedItems = account.Folder(WellKnownFolderName.DeletedItems);

                if (deleteMode == DeleteMode.MoveToDeletedItems && item.FolderId != deletedItems.Id)
                {
                    account.MoveItem(item, deletedItems);
                }
                else
                {
                    account.DeleteItem(item);
                }
            }
        }

        /// <summary>Moves the item; the item in the destination folder has a new id.</summary>
        public async Task<Item> Move(FolderId destinationFolderId)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(Service);
                var moved = new EmailMessage(Service);
                moved.Fill(account.Item(account.MoveItem(Find(account, Id), Folder.Find(account, destinationFolderId))), new PropertySet());
                return moved;
            }
        }

        /// <summary>Saves a new item into a folder, as a draft.</summary>
        public async Task Save(FolderId parentFolderId)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(Service);
                var folder = Folder.Find(account, parentFolderId);
                Fill(folder.Item(account.AddItem(folder, ToMime(account), true, true)), _loaded);
            }
        }

        /// <summary>Writes the read flag back to the store.</summary>
        public async Task Update(ConflictResolutionMode conflictResolutionMode)
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(Service);
                var item = Find(account, Id);
                var isRead = Get<bool>(EmailMessageSchema.IsRead);

                if (item.IsRead != isRead)
                {
                    account.SetRead(item, isRead);
                }
            }
        }

        internal static StoreItem Find(StoreAccount account, ItemId id) => account.Item(id.UniqueId)
            ?? throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store.");

        internal MimeMessage ToMime(StoreAccount account)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(account.Info.DisplayName, account.Address));
            message.To.AddRange(Get<EmailAddressCollection>(EmailMessageSchema.ToRecipients).Select(a => new MailboxAddress(a.Name, a.Address)));
            message.Cc.AddRange(Get<EmailAddressCollection>(EmailMessageSchema.CcRecipients).Select(a => new MailboxAddress(a.Name, a.Address)));
            message.Bcc.AddRange(Get<EmailAddressCollection>(EmailMessageSchema.BccRecipients).Select(a => new MailboxAddress(a.Name, a.Address)));
            message.Subject = Subject ?? string.Empty;
            message.Date = DateTimeOffset.Now;

            foreach (var header in ExtendedProperties.Where(p => p.PropertyDefinition.PropertySet == DefaultExtendedPropertySet.InternetHeaders))
            {
                message.Headers.Add(header.PropertyDefinition.Name, header.Value?.ToString() ?? string.Empty);
            }

            var builder = new BodyBuilder();

            if (Body?.BodyType == BodyType.HTML)
            {
                builder.HtmlBody = Body.Text;
            }
            else
            {
                builder.TextBody = Body?.Text ?? string.Empty;
            }

            foreach (var attachment in Attachments.OfType<FileAttachment>())
            {
                var part = attachment.IsInline
                    ? builder.LinkedResources.Add(attachment.Name, attachment.Content)
                    : builder.Attachments.Add(attachment.Name, attachment.Content);
                part.ContentId = attachment.ContentId ?? part.ContentId;
            }

            message.Body = builder.ToMessageBody();
            return message;
        }

        /// <summary>Takes the values of a stored message; only those of the property set count as loaded.</summary>
        internal void Fill(StoreItem stored, PropertySet propertySet)
        {
            var message = stored.Load();
            var text = message.TextBody ?? WebUtility.HtmlDecode(Regex.Replace(message.HtmlBody ?? string.Empty, "<[^>]*>", " "));
            var sender = message.Sender ?? message.From.Mailboxes.FirstOrDefault();

            Id = new ItemId(stored.Id);
            _loaded = propertySet;
            Values[ItemSchema.Subject] = message.Subject;
            Values[ItemSchema.DateTimeReceived] = stored.Received;
            Values[ItemSchema.IsDraft] = stored.IsDraft;
            // The class is fixed here, so every stored message reports IPM.Note; EWS gives the
            // class that is stored on the item.
            Values[ItemSchema.ItemClass] = "IPM.Note";
            Values[ItemSchema.InReplyTo] = message.InReplyTo;
            Values[ItemSchema.Body] = message.HtmlBody != null ? new MessageBody(BodyType.HTML, message.HtmlBody) : new MessageBody(BodyType.Text, text);
            Values[ItemSchema.TextBody] = new TextBody(text);
            var preview = Regex.Replace(text, @"\s+", " ").Trim();
            Values[ItemSchema.Preview] = preview.Length > 255 ? preview.Substring(0, 255) : preview;
            Values[ItemSchema.InternetMessageHeaders] = new InternetMessageHeaderCollection(message.Headers.Select(h => new InternetMessageHeader(h.Field, h.Value)));
            Values[EmailMessageSchema.IsRead] = stored.IsRead;
            Values[EmailMessageSchema.Sender] = sender == null ? null : new EmailAddress(sender.Name, sender.Address);
            Values[EmailMessageSchema.ToRecipients] = new EmailAddressCollection(message.To.Mailboxes);
            Values[EmailMessageSchema.CcRecipients] = new EmailAddressCollection(message.Cc.Mailboxes);
            Values[EmailMessageSchema.BccRecipients] = new EmailAddressCollection(message.Bcc.Mailboxes);

            Attachments = new AttachmentCollection();

            foreach (var part in message.BodyParts.OfType<MimePart>().Where(p => p.IsAttachment || !(p is TextPart)))
            {
                using var content = new MemoryStream();
                part.Content.DecodeTo(content);
                Attachments.Items.Add(new FileAttachment(content.ToArray())
                {
                    Id = $"{stored.Id}_{Attachments.Items.Count}", Name = part.FileName ?? part.ContentType.Name,
                    ContentId = part.ContentId, IsInline = !part.IsAttachment
                });
            }
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
            Values[EmailMessageSchema.ToRecipients] = new EmailAddressCollection();
            Values[EmailMessageSchema.CcRecipients] = new EmailAddressCollection();
            Values[EmailMessageSchema.BccRecipients] = new EmailAddressCollection();
        }

        public bool IsRead
        {
            get => Get<bool>(EmailMessageSchema.IsRead);
            set => Values[EmailMessageSchema.IsRead] = value;
        }

        public EmailAddress Sender => Get<EmailAddress>(EmailMessageSchema.Sender);

        public EmailAddressCollection ToRecipients => Get<EmailAddressCollection>(EmailMessageSchema.ToRecipients);

        public EmailAddressCollection CcRecipients => Get<EmailAddressCollection>(EmailMessageSchema.CcRecipients);

        public EmailAddressCollection BccRecipients => Get<EmailAddressCollection>(EmailMessageSchema.BccRecipients);

        public static async Task<EmailMessage> Bind(ExchangeService service, ItemId id, PropertySet propertySet = null)
        {

            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var message = new EmailMessage(service);
                message.Fill(Find(StoreAccount.Open(service), id), propertySet ?? PropertySet.FirstClassProperties);
                return message;
            }
        }

        /// <summary>
        /// Delivers the message to the Inbox of each recipient that has an account on the same server and keeps
        /// a copy in the sender's Sent Items; a saved draft of it goes.
        /// </summary>
        public async Task SendAndSaveCopy()
        {
            await Task.Yield();
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Open(Service);
                var message = ToMime(account);

                var recipients = message.To.Mailboxes.Concat(message.Cc.Mailboxes).Concat(message.Bcc.Mailboxes)
                    .Select(a => a.Address).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

                if (Id != null)
                {
                    account.DeleteItem(Find(account, Id));
                }

                account.AddItem(account.Folder(WellKnownFolderName.SentItems), message, true, false);
                message.Bcc.Clear();

                // Addresses without an account on this server are skipped, and nothing leaves the
                // local store; EWS hands the message to Exchange for transport, which also reaches
                // outside addresses.
                foreach (var address in recipients)
                {
                    StoreAccount.Find(account.Server, address)?.Deliver(message);
                }
            }
        }
    }

    /// <summary>
    /// This class has no members of its own, and its constructor is internal; the EWS Appointment
    /// has a public constructor and carries start, end, location and attendees.
    /// </summary>
    public class Appointment : Item
    {
        internal Appointment(ExchangeService service) : base(service)
        {
        }
    }

    public class EmailAddress
    {
        public EmailAddress(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        public string Address { get; }
    }

    public class EmailAddressCollection : IEnumerable<EmailAddress>
    {
        private readonly List<EmailAddress> _items = new List<EmailAddress>();

        public EmailAddressCollection()
        {
        }

        internal EmailAddressCollection(IEnumerable<MailboxAddress> addresses)
        {
            _items.AddRange(addresses.Select(a => new EmailAddress(a.Name, a.Address)));
        }

        public void Add(EmailAddress emailAddress) => _items.Add(emailAddress);

        public IEnumerator<EmailAddress> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InternetMessageHeader
    {
        internal InternetMessageHeader(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public class InternetMessageHeaderCollection : IEnumerable<InternetMessageHeader>
    {
        private readonly List<InternetMessageHeader> _items;

        internal InternetMessageHeaderCollection(IEnumerable<InternetMessageHeader> headers)
        {
            _items = headers.ToList();
        }

        public IEnumerator<InternetMessageHeader> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; }

        public string Text { get; }
    }

    public class TextBody : MessageBody
    {
        public TextBody(string text) : base(BodyType.Text, text)
        {
        }
    }

    public abstract class Attachment
    {
        public string Id { get; internal set; }

        public string Name { get; set; }

        public string ContentId { get; set; }

        public bool IsInline { get; set; }

        public int Size { get; internal set; }

        public virtual Task Load() => Task.CompletedTask;
    }

    public class FileAttachment : Attachment
    {
        private readonly byte[] _data;

        internal FileAttachment(byte[] data)
        {
            _data = data;
            Size = data.Length;
        }

        /// <summary>Null until loaded, for an attachment of a stored item.</summary>
        public byte[] Content { get; private set; }

        public override Task Load()
        {
            Content = _data;
            return Task.CompletedTask;
        }

        internal static FileAttachment Create(string name, byte[] content) => new FileAttachment(content) { Name = name, Content = content };
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        internal readonly List<Attachment> Items = new List<Attachment>();

        public FileAttachment AddFileAttachment(string name, byte[] content)
        {
            var attachment = FileAttachment.Create(name, content);
            Items.Add(attachment);
            return attachment;
        }

        public IEnumerator<Attachment> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
