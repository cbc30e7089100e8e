using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery
{
	/// <summary>
	/// One condition of a discovery rule
	/// </summary>
	internal abstract class PolicyCondition
	{
		/// <summary>
		/// The result of the condition is inverted
		/// </summary>
		public readonly bool Not;

		protected PolicyCondition(bool not)
		{
			Not = not;
		}

		public abstract bool IsMatch(ScoreFileContext context, CancellationToken cancel);
	}
}
