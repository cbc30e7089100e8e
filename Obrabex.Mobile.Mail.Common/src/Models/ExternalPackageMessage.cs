/*
 * Presents an external encrypted container, given as an https URL or a local file path, as a mail
 * message with a single attachment. Most header properties return fixed values such as null, true
 * or Encrypted, and their setters throw, so callers can read this like any message but cannot edit
 * it. The attachment type is chosen from the path on each access.
 */
using System;
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Ioc;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class ExternalPackageMessage : IMailMessage
    {
        private readonly string _containerPath;

        public ExternalPackageMessage(string containerPath)
        {
            // A fresh GUID in "N" format, 32 hex digits without hyphens, gives each instance its
            // own id.
            Id = Guid.NewGuid().ToString("N");
            _containerPath = containerPath;
        }

        private IMailAttachment GetSwitchAttachment()
        {
            if (_containerPath.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                var deviceServices = ContainerLocator.Container.Resolve<IDeviceServices>();
                return new ReaderContainerAttachment(_containerPath, deviceServices.Storage);
            }
            else
            {
                // The attachment id is the message id followed by "file".
                return new FileSystemAttachment(Id + "file", _containerPath);
            }
        }

        public string Id { get; set; }

        /// <summary>
        /// Reading MediaId always throws.
        /// </summary>
        public string MediaId => throw new NotImplementedException();

        public string Subject { get => null; set => throw new NotSupportedException(); }

        public string Preview { get => null; set => throw new NotSupportedException(); }

        public bool Read { get => true; set => throw new NotImplementedException(); }

        public MessageType MessageType { get => MessageType.Encrypted; set => throw new NotImplementedException(); }

        public DateTime TimeUtc { get; set; }

        public MailRecipient Sender { get => null; set => throw new NotImplementedException(); }

        public MailRecipient[] To { get => null; set => throw new NotImplementedException(); }

        public MailRecipient[] Cc { get => null; set => throw new NotImplementedException(); }

        public MailRecipient[] Bcc { get => null; set => throw new NotImplementedException(); }

        /// <summary>
        /// Each read builds a new list and a new attachment, so items added to the returned list
        /// are not kept and a remote path resolves device services again.
        /// </summary>
        public IList<IMailAttachment> Attachments => new List<IMailAttachment> { GetSwitchAttachment() };

        public MessageBody MessageBody { get; set; }

        public MessageClassification Classification { get; set; }

        public bool IsEncrypted() => true;

        public bool IsExternal => true;

        /// <summary>
        /// Restrictions and ReportTag have no setters and keep their default values.
        /// </summary>
        public MessageRestrictions Restrictions { get; }

        public bool HasError { get; set; }

        public string ReportTag { get; }
    }
}
