using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Newtonsoft.Json.Linq;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Service responsible for encrypting and decrypting encrypted message data.
  /// </summary>
  public interface IMailEncryptionService
  {
    /// <summary>
    /// Syncronises any dependant resources
    /// </summary>
    Task Synchronize(bool force = false);

    /// <summary>
    /// Decrypt a message.
    /// </summary>
    /// <param name="sourceMessage">The mail message our decrypt message is sourced from.</param> 
    /// <returns>An IMailMessage for which it's Content is the decrypted message.</returns>
    Task<IMailMessage> DecryptMessage(IMailMessage sourceMessage, string[] acceptedPolicyNotes = null);

    /// <summary>
    /// This is used when sending
    /// </summary>
    /// <param name="sourceMessage">The source of our new prepared Message.</param>
    /// <param name="classificationId">Our selected classification id.</param>
    /// <returns>Our new message which can now be sent.</returns>
    Task<ISentMailMessage> PrepareMessage(IMailMessage sourceMessage, string classificationId);

    /// <summary>
    /// Get classifications required to encrypt moving forward.
    /// </summary>
    Task<Classification[]> GetClassifications();

    Task<PolicyNoteInfo[]> GetPolicyNotes(string mediaId, string[] requiredIds);

    /// <summary>
    /// Register the send with ESP.
    /// </summary>
    /// <param name="registrationInfo">The registration info.</param>
    Task RegisterMessage(RegistrationInfo registrationInfo, IEnumerable<MailRecipient> recipients);
    Task<DateTime?> GetLastSyncTime();

		Task<Stream> DownloadPackage(string url);

		void ClearSessionToken();

    bool IsLftMessage(IMailMessage message);
  }
}
