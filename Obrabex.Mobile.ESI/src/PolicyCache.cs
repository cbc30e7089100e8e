/*
 * Holds a list of encoded policies and, on request, decodes the first one whose policy type
 * matches the requested policy class.
 */
using System.Linq;
using System.Collections.Generic;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Mobile.ESI
{
	internal class PolicyCache
	{
		List<EncodedPolicy> _cache = new List<EncodedPolicy>();
		public PolicyCache()
		{
			_cache = new List<EncodedPolicy>();
		}

		public PolicyCache(IEnumerable<EncodedPolicy> policies)
		{
			_cache.AddRange(policies);
		}

		public T FindAndDecode<T>() where T : Policy
		{
			var type = Policy.GetPolicyTypeFromType(typeof(T));
			
			// When several entries share a type, only the first is decoded; a type that is not
			// present returns null.
			var encoded = _cache.FirstOrDefault(x => x.PolicyType == type);
			
			if (encoded != null)
			{
				return Policy.Deserialize<T>(encoded.Data);
			}

			return null;
		}

		public IList<EncodedPolicy> EncodedPolicies => _cache;
	}
}
