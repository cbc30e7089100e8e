/*
 * Describes a mail message across the app: header fields, recipients, body, attachments and
 * classification, plus flags for encryption, external routing, errors and restrictions.
 * Attachments exposes only a getter, so its items are reached through the returned list.
 */
using Obrabex.Mobile.Common.Models;
using System;
using System.Collections.Generic;
				
namespace Obrabex.Mobile.Common.Contracts
{	
	public interface IMailMessage
  {
    string Id { get; set; }
    string MediaId { get; }
    string Subject { get; set; }
    string Preview { get; set; }
    bool Read { get; set; }
    MessageType MessageType { get; set; }
    DateTime TimeUtc { get; set; }
    MailRecipient Sender { get; set; }
    
    MailRecipient[] To { get; set; }

    MailRecipient[] Cc { get; set; }

    MailRecipient[] Bcc { get; set; }

    IList<IMailAttachment> Attachments { get; }

    MessageBody MessageBody { get; set; }
    MessageClassification Classification { get; set; }

    bool IsEncrypted();

    /// <summary>Routing is outward facing.</summary>
    bool IsExternal { get; }

    bool HasError { get; set; }

    /// <summary>
    /// A flags value, so NoExtract and NoPrint can be set together.
    /// </summary>
    MessageRestrictions Restrictions { get; }

    string ReportTag { get; }
  }
}
