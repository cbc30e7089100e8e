/*
 * Describes a mail attachment whose bytes can be read synchronously or asynchronously.
 */
namespace Obrabex.Mobile.Common.Contracts
{
  public interface IMailAttachment
  {
    string Id { get; }
    string Filename { get; }
    long? Size { get; }
		System.Threading.Tasks.Task<byte[]> GetContentAsync();
		byte[] GetContent();
		bool Inline { get; }
  }
}
