/*
 * Links one address and display name to a message through MessageId, marked as To, Cc or Bcc.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	internal class DBOMailRecipient
	{
		public string Address { get; set; }

		public string DisplayName { get; set; }

		public int Id { get; set; }

		public DBOMailMessage Message { get; set; }

		public string MessageId { get; set; }

		public RecipientType RecipientType { get; set; }
	}
}
