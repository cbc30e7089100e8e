/*
 * LoadContacts is asynchronous, while search by filter and image lookup by email address are
 * synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// The device's address book.
  /// </summary>
  public interface IContactStore
  {
    Task LoadContacts();
    IEnumerable<MailRecipient> SearchContacts(string filter);
    byte[] GetUserImage(string email);
  }
}
