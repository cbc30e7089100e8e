using System;
using System.Collections.Generic;
using System.IO;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery
{
	/// <summary>
	/// A discovery rule: conditions that all have to match, one a line. Empty lines and lines
	/// starting with '#' are skipped. See <see cref="PolicyConditionFactory.Create"/> for the form of a line.
	/// </summary>
	internal class PolicyRule
	{
		public readonly List<PolicyCondition> Conditions = new List<PolicyCondition>();

		public static PolicyRule Parse(ScoreCalculator calc, TextReader script, TimeSpan regexTimeout)
		{
			var rule = new PolicyRule();
			string line;
			while ((line = script.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line[0] == '#')
					continue;
				rule.Conditions.Add(PolicyConditionFactory.Create(calc, line, rule.Conditions, regexTimeout));
			}
			return rule;
		}
	}
}
