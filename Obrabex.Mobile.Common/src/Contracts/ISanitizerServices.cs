/*
 * Declares an asynchronous call that turns a message body into a sanitized string.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface ISanitizerServices
  {
    Task<string> Sanitize(MessageBody body);
  }
}
