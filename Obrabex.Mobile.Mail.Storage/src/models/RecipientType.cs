/*
 * Recipient roles; the explicit values 0 to 2 fix their stored numbers.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	public enum RecipientType
	{
		To = 0,
		Cc = 1,
		Bcc = 2
	}
}
