/*
 * Lists package states; Pending and NotYetValid share the value 3 and compare equal.
 */
using System.Xml.Serialization;

namespace Obrabex.Mobile.Common.Contracts
{
	public enum PackageStatus
	{
		Active = 0,
		Expired = 1,
		None = 2,
		Pending = 3,
		NotYetValid = 3,
		Registered = 4,
		Revoked = 5,
		WaitingApproval = 6
	}
}
