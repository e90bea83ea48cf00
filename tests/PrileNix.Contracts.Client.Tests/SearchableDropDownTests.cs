/*
 * Renders SearchableDropDown over two records, with a Matches predicate that tests the record's
 * code. It types into the filter input and checks that only the record whose code starts with the
 * typed text, in any letter case, is offered. Clicking that option must report its Id.
 */
using PrileNix.Contracts.Client.Forms;

namespace PrileNix.Contracts.Client.Tests;

public class SearchableDropDownTests : BunitContext
{
    public sealed record Customer(Guid Id, string Label, string Code);

    [Fact]
    public void Typing_filters_through_Matches_and_a_click_picks_the_id()
    {
        Customer alpha = new(Guid.NewGuid(), "Alpha", "K1"), beta = new(Guid.NewGuid(), "Beta", "K2");
        Guid? picked = null;
        var cut = Render<SearchableDropDown<Customer>>(p => p
            .Add(d => d.Items, [alpha, beta])
            // The code is not in the label, so only the component's own filter can find it.
            .Add(d => d.Matches, (c, text) => c.Code.StartsWith(text, StringComparison.OrdinalIgnoreCase))
            .Add(d => d.ValueChanged, (Guid id) => picked = id));

        cut.Find("[role=combobox]").Click();
        // Lower-case input matches the upper-case code because the predicate ignores case.
        cut.Find("input.e-input-filter").Input("k2");

        var option = Assert.Single(cut.FindAll("li[role=option]"));
        Assert.Equal("Beta", option.TextContent);
        option.Click();
        Assert.Equal(beta.Id, picked);
    }
}
