/*
 * Defines the claim-type URI strings that identity code uses to name claims. They cover role and
 * token details, the client network address, trust-network ids, federation certificate data, and
 * organization and object ids. All but the two group types sit under the sdx.obrabex.com identity
 * path. The fields are static readonly rather than const, so each using assembly reads the values
 * at run time instead of copying them in at compile time.
 */
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public static class EClaimTypes
	{
		public static readonly string Role = "http://sdx.obrabex.com/identity/v1/claims/role";
		public static readonly string TokenType = "http://sdx.obrabex.com/identity/v1/claims/tokenType";
		public static readonly string TokenAuthority = "http://sdx.obrabex.com/identity/v1/claims/tokenAuthority";
		public static readonly string ClientIPAddress = "http://sdx.obrabex.com/identity/v1/claims/clientIp4Address";
		public static readonly string ClientPort = "http://sdx.obrabex.com/identity/v1/claims/clientIp4Port";
		public static readonly string ForeignCanBeProxyOf = "http://sdx.obrabex.com/identity/v1/claims/foreignCanBeProxyOf";
		public static readonly string PrimaryTrustNetworkId = "http://sdx.obrabex.com/identity/v1/claims/primaryTrustNetworkId";
		public static readonly string AlternativeTrustNetworkId = "http://sdx.obrabex.com/identity/v1/claims/alternativeTrustNetworkId";
		public static readonly string FederationCertificateReference = "http://sdx.obrabex.com/identity/v1/claims/federationCertificateReference";
		public static readonly string FederationCertificateSubject = "http://sdx.obrabex.com/identity/v1/claims/federationCertificateSubject";
		public static readonly string FederationCallbackTokenType = "http://sdx.obrabex.com/identity/v1/claims/federationCallbackTokenType";
		public static readonly string OrganizationId = "http://sdx.obrabex.com/identity/v1/claims/organizationId";
		public static readonly string ObjectId = "http://sdx.obrabex.com/identity/v1/claims/objectId";
		/// <summary>
		/// Group membership can arrive under this URI or under IdpGroup2; they are distinct
		/// strings, so a lookup by one does not find claims typed with the other.
		/// </summary>
		public static readonly string IdpGroup = "http://schemas.xmlsoap.org/claims/Group";
		public static readonly string IdpGroup2 = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups";
		public static readonly string CertificateAuthenticationReference = "http://sdx.obrabex.com/identity/v1/claims/certAuthReference";
	}
}
