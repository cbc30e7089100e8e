/*
 * Tests score calculation over email text in two ways. Some tests run the whole shared policy,
 * where the matched rule scores add up and the total picks a mechanism and a label. Others score a
 * body against a single ScoreRule to test one engine or hint on its own. Bodies are passed in as
 * their length plus a factory that returns a fresh UTF-8 memory stream.
 */
using System;
using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Xunit;

namespace Obrabex.Sdx.ClientServer.CommonData.Tests
{
    public class ScoreCalculatorTests
    {
        /// <summary>
        /// Selection reads both the subject and the body, so a keyword that appears only in the
        /// subject still adds its 10 points.
        /// </summary>
        private static ActiveDEMInfo select(string subject, string body)
        {
            var policy = TestPolicies.Create();
            return policy.GetActive(new DEMSelectionParameters
            {
                Subject = subject,
                EmailBody = body,
                ScoreCalculator = policy.CreateScoreCalculator(null),
            }, CancellationToken.None);
        }

        /// <summary>The score of a text under the one rule.</summary>
        private static int scoreOf(ScoreRule rule, string body)
        {
            // The calculator holds only this rule, so each test expects either this rule's OnMatch
            // value of 1 or a score of 0.
            var calc = new ScoreCalculator(new[] { rule }, null, null, TimeSpan.FromSeconds(30), false);
            return calc.GetScore(1, "body.txt", null, body.Length, () => new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(body)), ScoreCalculationOptions.None, CancellationToken.None).Score;
        }

        [Fact]
        public void KeywordAndRegexMatchSelectEncryptedDemAndSecretLabel()
        {
            // The keyword in the subject gives 10 and the card number in the body gives 20, for
            // 30. That meets the "high" rule's lower bound of 30, its Stop action ends selection,
            // and "+card" in the OnMatch adds the keyword.
            var info = select("Confidential report", "Card 4111 1111 1111 1111, expires soon.");

            Assert.Equal("enc", info.SelectedItem.Mechanism.Id);
            Assert.Equal("secret", info.SecurityLabelId);
            Assert.Equal("high", info.StopRuleId);
            Assert.Contains("card", info.Keywords);
        }

        /// <summary>
        /// Each case falls short of 30. No hits gives 0, a card without the keyword gives 20, and
        /// the keyword with a number that fails the Luhn check gives only 10, so the "default" rule
        /// picks "plain".
        /// </summary>
        [Theory]
        [InlineData("Report", "Nothing to see here.")]
        [InlineData("Report", "Card 4111 1111 1111 1111 but no keyword.")]
        [InlineData("Confidential report", "Card 4111 1111 1111 1112 fails the Luhn check.")]
        public void TextBelowTheScoreSelectsPlainDem(string subject, string body)
        {
            var info = select(subject, body);

            Assert.Equal("plain", info.SelectedItem.Mechanism.Id);
            Assert.Equal("public", info.SecurityLabelId);
        }

        [Fact]
        public void ScoreOfTextIsTheSumOfTheMatchedRulesWithCaptures()
        {
            var calc = (ScoreCalculator)TestPolicies.Create().CreateScoreCalculator(null);
            var body = "confidential: 4111-1111-1111-1111";

            // "confidential" adds 10 and the hyphenated number, allowed by [ -]?, adds 20. The
            // matched text is stored under the rule's Category, "cards".
            var result = calc.GetScore(7, "mail.txt", null, body.Length, () => new System.IO.MemoryStream(System.Text.Encoding.UTF8.GetBytes(body)), ScoreCalculationOptions.None, CancellationToken.None);

            Assert.Equal(30, result.Score);
            Assert.Equal(new[] { "4111-1111-1111-1111" }, result.Captures["cards"]);
        }

        [Theory]
        [InlineData("Confidential draft", 1)]
        [InlineData("Confidential: 4111 1111 1111 1111", 0)]
        [InlineData("Public draft", 0)]
        public void DiscoveryRuleNeedsAllItsConditions(string body, int expected)
        {
            // The rule scores only if the body matches "confidential" and holds no card number.
            // The expected 1 for "Confidential draft" means the lowercase pattern matches the
            // capitalized word.
            var rule = new ScoreRule { Engine = "discovery", OnMatch = "1", Value = "# confidential, but no card number\nBody/Regex : \"confidential\"\nnot Body/LuhnRegex : \"\\d{4}( ?\\d{4}){3}\"" };
            Assert.Equal(expected, scoreOf(rule, body));
        }

        [Fact]
        public void BlockRuleFindsTheValueNearAPrecursorInsideTheText()
        {
            var rule = new ScoreRule { Engine = "discovery", OnMatch = "1", Value = "Body/BlockRegex : \"card\", \"\\d{4}\"" };
            Assert.Equal(1, scoreOf(rule, "Please note my card number 1234."));
        }

        [Theory]
        [InlineData("Card 4111 1111 1111 1111, expires soon.", 1)]
        [InlineData("Card 4111 1111 1111 1112 fails the Luhn check.", 0)]
        public void RegexRuleWithoutCategoryStillChecksTheContent(string body, int expected)
        {
            // Even without a Category, the Luhn check must reject the number ending in 1112 and
            // keep the score at 0.
            var rule = new ScoreRule { Engine = "textr", Hint = "check=Luhn", Value = @"\b\d{4}([ -]?\d{4}){3}\b", OnMatch = "1" };
            Assert.Equal(expected, scoreOf(rule, body));
        }

        [Theory]
        [InlineData("The secret plan. The secret date.", 1)]
        [InlineData("The secret plan. Nothing else.", 0)]
        public void LuceneRuleWithAMinimumCountCountsEveryHit(string body, int expected)
        {
            var rule = new ScoreRule { Engine = "lucene", Hint = "min=2", Value = "secret", OnMatch = "1" };
            Assert.Equal(expected, scoreOf(rule, body));
        }

        [Theory]
        [InlineData("unique=false", 1)]
        [InlineData("unique=true", 0)]
        public void UniqueFalseCountsRepeatedMatches(string unique, int expected)
        {
            // The body holds "confidential" twice. With unique=true the repeated text counts once
            // and misses min=2; with unique=false it counts twice and scores 1.
            var rule = new ScoreRule { Engine = "textr", Hint = "min=2|" + unique, Value = @"\bconfidential\b", OnMatch = "1" };
            var body = "confidential draft, confidential notes";

            Assert.Equal(expected, scoreOf(rule, body));
        }
    }
}
