/*
 * Builds a query from nested And/Or expressions, several clause kinds, a sort field and paging. It
 * then serializes the query and parses it back in both the legacy and the current format, and
 * compares the string forms.
 */
using System;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Xunit;

namespace Obrabex.Sdx.ClientServer.CommonData.Tests
{
    public class SearchExpressionTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ExpressionBuiltFromClausesIsSerializedAndParsedBack(bool legacy)
        {
            var expression = new Expression(Operator.And,
                new StringMatchClause("Subject", "Quarterly report"),
                new IntRangeClause("FileCount", 1, 5),
                new Expression(Operator.Or,
                    new StringWildcardMatchClause("From", "*@obrabex.example"),
                    new GuidMatchClause("MediaId", new Guid("5d0c2f0e-6a3b-4c1e-9a57-0f3e1b2c4d5e"))));
            var query = new Query(expression, new[] { new SortField("Created", SortDirection.Descending) }, new Paging(10, 20));

            byte[] data;
            // The format is a disposable scope, so serializing and parsing each run inside a scope
            // with the same legacy flag.
            using (new ExpressionSerializationFormat(legacy))
                data = query.Serialize();
            Query back;
            using (new ExpressionSerializationFormat(legacy))
                back = new Query(data);

            Assert.Equal(query.ToString(), back.ToString());
            // Data keeps the clause order: index 1 is the range clause and index 2 is the nested
            // Or.
            Assert.Equal(Operator.Or, ((Expression)back.Expression.Data[2]).Operator);
            Assert.Equal(5, ((IntRangeClause)back.Expression.Data[1]).NotAfter);
        }
    }
}
