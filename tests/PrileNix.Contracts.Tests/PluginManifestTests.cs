/*
 * Checks version ranges, version order and who receives a plugin, case by case from the data rows.
 * Each valid range must validate and then match or miss the host version as listed. Malformed
 * ranges must report an error and match nothing. GoesTo must choose receivers by distribution,
 * customer and publisher.
 */
using PrileNix.Contracts.Plugins;

namespace PrileNix.Contracts.Tests;

public class PluginManifestTests
{
    /// <summary>
    /// From the rows: a caret keeps the major version, so 1.9.0 passes ^1.2 and 1.1.9 fails. A
    /// tilde keeps major and minor, so 1.3.0 fails ~1.2.3. A hyphen range with a partial upper end
    /// takes all of 1.5.x. Alternatives split by || match if either side matches. A prerelease of
    /// 2.0.0 counts as below 2.0.0.
    /// </summary>
    [Theory]
    [InlineData(">=1.0.0 <2.0.0", "1.4.2", true)]
    [InlineData(">=1.0.0 <2.0.0", "2.0.0", false)]
    [InlineData("^1.2", "1.9.0", true)]
    [InlineData("^1.2", "1.1.9", false)]
    [InlineData("~1.2.3", "1.3.0", false)]
    [InlineData("1.x || >=3", "3.1.0", true)]
    [InlineData("1.0.0 - 1.5", "1.5.9", true)]
    [InlineData("<2.0.0", "2.0.0-beta", true)]
    [InlineData("*", "0.0.1", true)]
    public void Host_range_decides_whether_a_plugin_runs(string range, string host, bool runs)
    {
        Assert.Null(VersionRange.Validate(range));
        Assert.Equal(runs, VersionRange.Satisfies(range, host));
    }

    [Theory]
    [InlineData(">== 1.0")]
    [InlineData("1.2.3 -2")]
    [InlineData("one")]
    public void Malformed_range_is_reported_and_never_satisfied(string range)
    {
        Assert.NotNull(VersionRange.Validate(range));
        Assert.False(VersionRange.Satisfies(range, "1.2.3"));
    }

    [Fact]
    public void Versions_order_by_numbers_then_prerelease()
    {
        Assert.True(SemanticVersion.Parse("1.10.0") > SemanticVersion.Parse("1.9.9"));
        Assert.True(SemanticVersion.Parse("1.0.0-alpha") < SemanticVersion.Parse("1.0.0"));
        // Number parts compare as numbers, not text, so 10 sorts after 9 and alpha.10 after
        // alpha.2.
        Assert.True(SemanticVersion.Parse("1.0.0-alpha.2") < SemanticVersion.Parse("1.0.0-alpha.10"));
    }

    /// <summary>
    /// Shared goes to everyone, and Internal only to the publisher. Dedicated goes only to a listed
    /// customer, matched in any letter case, and not to the publisher when no customer is given.
    /// </summary>
    [Theory]
    [InlineData(PluginDistribution.Shared, null, false, true)]
    [InlineData(PluginDistribution.Internal, "acme", false, false)]
    [InlineData(PluginDistribution.Internal, null, true, true)]
    [InlineData(PluginDistribution.Dedicated, "ACME", false, true)]
    [InlineData(PluginDistribution.Dedicated, "other", false, false)]
    [InlineData(PluginDistribution.Dedicated, null, true, false)]
    public void Distribution_decides_who_gets_a_plugin(PluginDistribution distribution, string? customer, bool publisher, bool goes)
    {
        // One listed customer, in lower case, for the Dedicated rows to match against.
        var manifest = new PluginManifest { Id = "sales", Distribution = distribution, Customers = ["acme"] };
        Assert.Equal(goes, manifest.GoesTo(customer, publisher));
    }
}
