/*
 * Expands [[...]] placeholders with defaults and value choices, and {{...}} optional groups. The
 * lowercase [[name]] resolving from "Name" shows that lookup ignores case, and {{#note}} must
 * produce nothing.
 */
using Xunit;

namespace Obrabex.Sdx.ClientServer.CommonData.Tests
{
    public class TemplateExpanderTests
    {
        [Theory]
        [InlineData("Dear [[name]], this is [[Level?1:public|2:secret|unknown]].", "Dear Ann, this is secret.")]
        [InlineData("Owner: [[Owner:nobody]]{{ (ref [[Ref]])}}{{#note}}", "Owner: nobody (ref 42)")]
        [InlineData("{{Dear [[name]], }}see ref [[Ref]].", "Dear Ann, see ref 42.")]
        public void TemplateIsExpanded(string template, string expected)
        {
            var expander = new TemplateExpander { ["Name"] = "Ann", ["Level"] = "2", ["Ref"] = "42" };

            Assert.Equal(expected, expander.Expand(template));
        }
    }
}
