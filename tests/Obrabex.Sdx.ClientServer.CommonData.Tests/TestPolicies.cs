using System;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;

namespace Obrabex.Sdx.ClientServer.CommonData.Tests
{
    internal static class TestPolicies
    {
        /// <summary>
        /// Two mechanisms; the score rules add 10 for the keyword "confidential" (lucene) and 20 for a
        /// card-like number (regex); a score of 30 selects the encrypted mechanism and the label "secret",
        /// anything less the plain one and the label "public".
        /// </summary>
        public static DEMPolicy Create()
        {
            var policy = new DEMPolicy();
            policy.Mechanisms.Add(new DataExchangeMechanism { Id = "enc", Name = "Encrypted", Type = DEMType.EmailBody, Configuration = new EmailBody_DEMConfiguration() });
            policy.Mechanisms.Add(new DataExchangeMechanism { Id = "plain", Name = "Plain", Type = DEMType.EmailPlainText, Configuration = new EmailPlainText_DEMConfiguration() });
            policy.ScoreRules.Add(new ScoreRule { Engine = "lucene", Value = "confidential", OnMatch = "+10" });
            policy.ScoreRules.Add(new ScoreRule { Engine = "textr", Hint = "check=Luhn", Value = @"\b\d{4}([ -]?\d{4}){3}\b", OnMatch = "+20; +card", Category = "cards" });
            policy.Rules.Add(new DEMRule
            {
                Id = "high",
                Rule = new Expression(Operator.And, new IntRangeClause(DEMRule.FieldFileScoreMax, 30, int.MaxValue)),
                IdPattern = "^enc$",
                Action = DEMRuleAction.Select | DEMRuleAction.SetLabel | DEMRuleAction.Stop,
                SecurityLabelId = "secret"
            });
            policy.Rules.Add(new DEMRule
            {
                Id = "default",
                IdPattern = "^plain$",
                Action = DEMRuleAction.Select | DEMRuleAction.SetLabel,
                SecurityLabelId = "public"
            });
            return policy;
        }
    }
}
