/*
 * Contract for supplying a session token secret for given credentials and optional connection
 * options, and for discarding it.
 */
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Common.Crypto;
using Obrabex.Mobile.Common.Models;
using System.Threading.Tasks;

namespace Obrabex.Mobile.ESI
{
	public interface ITokenCache
	{
		Task<Secret> GetSessionToken (Credentials credentials, ServiceConnectionOptions options = null);
		void ClearSessionToken ();
	}
}
