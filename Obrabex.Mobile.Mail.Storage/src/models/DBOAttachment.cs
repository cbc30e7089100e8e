/*
 * Stores one attachment's details; MessageId with Message links it to its DBOMailMessage, and Size
 * may be absent.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	internal class DBOAttachment
	{
		public string EwsItemId { get; set; }

		public string Filename { get; set; }

		public int Id { get; set; }

		public bool IsInline { get; set; }

		public DBOMailMessage Message { get; set; }

		public string MessageId { get; set; }

		public long? Size { get; set; }
	}
}
