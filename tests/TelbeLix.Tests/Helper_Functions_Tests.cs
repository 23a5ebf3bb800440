/*
 * Checks that SplitExtended, with quotes honoured, keeps quoted commas, turns doubled quotes into
 * one and keeps empty fields.
 */
using Xunit;

namespace TelbeLix.Tests
{
    public class Helper_Functions_Tests
    {
        [Fact]
        public void SplitExtended_keeps_quoted_delimiters_doubled_quotes_and_empty_fields()
        {
            Assert.Equal( new[] { "a,b", "say \"hi\"", "", "c" }, Helper_Functions.SplitExtended( "\"a,b\",\"say \"\"hi\"\"\",,c", ',', true, -1, false ) );
        }
    }
}
