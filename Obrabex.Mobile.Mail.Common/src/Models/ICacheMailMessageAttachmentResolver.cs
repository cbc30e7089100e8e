/*
 * Fetches an attachment's bytes asynchronously by message id and attachment id.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public interface ICacheMailMessageAttachmentResolver
    {
        Task<byte[]> GetContentAsync(string messageId, string attachmentId);
    }
}
