// Stand-in for Obrabex.Sdx.Mail's MimeAddress: a mailbox address with its display name.
namespace Obrabex.Sdx.Mail
{
	public class MimeAddress
	{
		public MimeAddress(string address, string displayName)
		{
			Address = address;
			DisplayName = displayName;
		}

		public string Address { get; }

		public string DisplayName { get; }
	}
}
