/*
 * Round-trips the shared test policy through its byte serialization. It checks that mechanisms,
 * score rules and DEM rules come back intact, including each mechanism's configuration type and a
 * rule that has no expression.
 */
using System.Linq;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Xunit;

namespace Obrabex.Sdx.ClientServer.CommonData.Tests
{
    public class PolicyTests
    {
        [Fact]
        public void DemPolicyIsSerializedAndReadBack()
        {
            var data = TestPolicies.Create().Serialize();

            var back = Policy.Deserialize<DEMPolicy>(data);

            // The serialized bytes, read as UTF-8 text, must carry the client-policies namespace
            // URI.
            Assert.Contains("http://sdx.obrabex.com/namespace/clientpolicies/1", System.Text.Encoding.UTF8.GetString(data));
            Assert.Equal(new[] { "enc", "plain" }, back.Mechanisms.Select(m => m.Id));
            Assert.Equal(new[] { DEMType.EmailBody, DEMType.EmailPlainText }, back.Mechanisms.Select(m => m.Type));
            Assert.IsType<EmailBody_DEMConfiguration>(back.Mechanisms[0].Configuration);
            Assert.Equal(@"\b\d{4}([ -]?\d{4}){3}\b", back.ScoreRules[1].Value);
            Assert.Equal("+20; +card", back.ScoreRules[1].OnMatch);
            Assert.Equal(DEMRuleAction.Select | DEMRuleAction.SetLabel | DEMRuleAction.Stop, back.Rules[0].Action);
            var clause = Assert.IsType<IntRangeClause>(back.Rules[0].Rule.Data.Single());
            // The score clause has no upper bound, so NotAfter must come back as int.MaxValue.
            Assert.Equal((DEMRule.FieldFileScoreMax, 30, int.MaxValue), (clause.Name, clause.NotBefore, clause.NotAfter));
            // The "default" rule was built without an expression, and that absence must survive
            // the round trip.
            Assert.Null(back.Rules[1].Rule);
        }
    }
}
