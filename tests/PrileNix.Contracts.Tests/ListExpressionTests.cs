/*
 * Checks that ListExpression.TryParse rejects a number beyond the decimal range, positive or
 * negative, with error code unexpected, while an ordinary decimal comparison still parses.
 */
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Tests;

public class ListExpressionTests
{
    [Theory]
    [InlineData("amount > 99999999999999999999999999999999")]
    [InlineData("amount > -99999999999999999999999999999999")]
    public void Number_beyond_the_decimal_range_is_a_parse_error(string rule)
    {
        Assert.False(ListExpression.TryParse(rule, out _, out var error));
        Assert.Equal("unexpected", error!.Code);
        Assert.True(ListExpression.TryParse("amount > 12.5", out _, out _));
    }
}
