/*
 * Checks Guard's rules. A blank string throws a DomainException with code required and the
 * parameter name, and a padded string comes back trimmed. Zero passes NotNegative but fails
 * Positive, and NotFoundException carries code not_found.
 */
using PrileNix.Domain;

namespace PrileNix.Contracts.Tests;

public class DomainTests
{
    [Fact]
    public void Broken_rule_carries_its_code_and_arguments()
    {
        var e = Assert.Throws<DomainException>(() => Guard.NotEmpty("  ", "name"));
        Assert.Equal("required", e.Code);
        Assert.Equal(["name"], e.Arguments);
        Assert.Equal("not_found", new NotFoundException("Product", 7).Code);
        Assert.Equal("x", Guard.NotEmpty(" x ", "name"));
        Assert.Equal(0m, Guard.NotNegative(0m, "qty"));
        Assert.Throws<DomainException>(() => Guard.Positive(0m, "qty"));
    }
}
