/*
 * Shows the current cost summary: net amount with its percentage change, deductible VAT, cost
 * amount, and up to six rows of cost shares. LoadAsync fetches one CostSummaryDto. BuildRenderTree
 * derives the change against PreviousNet and chooses between the category and point-of-sale
 * breakdown from the 'by' setting. The table is built from whichever list is chosen.
 */
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client.Widgets;

/// <summary>Dashboard-widget: kosten van de lopende maand + top 6 categorieën (of verkooppunten via instelling ‘by’ = centre).</summary>
public class CostsWidget : DashboardWidgetBase
{
    /// <summary>
    /// Null until loaded, and rendering shows the loading message while it is null.
    /// </summary>
    private CostSummaryDto? _summary;

    protected override async Task LoadAsync()
        => _summary = await Api.GetAsync<CostSummaryDto>("api/finance/costs/summary");

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Error is not null)
        {
            __builder.OpenElement(0, "p");
            __builder.AddAttribute(1, "class", "app-error");
            __builder.AddContent(2, Error);
            __builder.CloseElement();
            return;
        }

        if (Loading || _summary is null)
        {
            __builder.OpenElement(3, "p");
            __builder.AddAttribute(4, "class", "app-message");
            __builder.AddContent(5, L["Common.Loading"]);
            __builder.CloseElement();
            return;
        }

        var s = _summary;
        // A zero previous net yields null, so no badge is drawn and no division by zero occurs.
        // Example: Net 1200, PreviousNet 1000 gives (200 × 100) / 1000 = 20. Math.Round on a
        // decimal rounds midpoints to even, so 12.5 becomes 12.
        var delta = s.PreviousNet == 0m ? (decimal?)null : Math.Round((s.Net - s.PreviousNet) * 100m / s.PreviousNet);
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "app-summary");
        __builder.OpenElement(8, "div");
        __builder.OpenElement(9, "span");
        __builder.AddAttribute(10, "class", "app-label");
        __builder.AddContent(11, L["Widget.Costs.Month", s.Month.ToString("MM.yyyy")]);
        __builder.CloseElement();
        __builder.OpenElement(12, "strong");
        __builder.OpenElement(13, "a");
        __builder.AddAttribute(14, "href", "finance/costs");
        __builder.AddContent(15, s.Net.ToString("N2"));
        __builder.CloseElement();
        __builder.CloseElement();
        // Only drawn when a comparison exists.
        if (delta.HasValue)
        {
            var d = delta.GetValueOrDefault();
            __builder.OpenElement(16, "span");
            // A rise is styled as a warning. A fall or zero is styled as success and gets no "+",
            // because a negative value already prints its own minus sign. Example: 20 renders
            // "+20% ".
            __builder.AddAttribute(17, "class", d > 0 ? "app-badge app-badge-warning" : "app-badge app-badge-success");
            __builder.AddContent(18, d > 0 ? "+" : "");
            __builder.AddContent(19, d);
            __builder.AddContent(20, "% ");
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n        ");
        __builder.OpenElement(22, "div");
        __builder.OpenElement(23, "span");
        __builder.AddAttribute(24, "class", "app-label");
        __builder.AddContent(25, L["Finance.Cost.DeductibleVat"]);
        __builder.CloseElement();
        __builder.AddContent(26, s.DeductibleVat.ToString("N2"));
        __builder.CloseElement();
        __builder.AddMarkupContent(27, "\n        ");
        __builder.OpenElement(28, "div");
        __builder.OpenElement(29, "span");
        __builder.AddAttribute(30, "class", "app-label");
        __builder.AddContent(31, L["Finance.Cost.CostAmount"]);
        __builder.CloseElement();
        __builder.AddContent(32, s.CostAmount.ToString("N2"));
        __builder.CloseElement();
        // This closes the summary block, so the early return below still leaves every opened
        // element closed.
        __builder.CloseElement();

        // Any 'by' value other than exactly "centre", including none, selects the category
        // breakdown.
        var shares = Text("by") == "centre" ? s.ByPointOfSale : s.ByCategory;
        if (shares.Count == 0)
        {
            __builder.OpenElement(33, "p");
            __builder.AddAttribute(34, "class", "app-message");
            __builder.AddContent(35, L["Widget.Costs.None"]);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(36, "table");
        __builder.AddAttribute(37, "class", "app-lines app-ranking");
        __builder.OpenElement(38, "tbody");
        // Shows at most the first six shares in the order the DTO lists them; this code does no
        // sorting.
        foreach (var share in shares.Take(6))
        {
            __builder.OpenElement(39, "tr");
            __builder.OpenElement(40, "td");
            // An empty name is shown under the localized unassigned label rather than as a blank
            // cell.
            __builder.AddContent(41, share.Name == "" ? L["Widget.Costs.Unassigned"] : share.Name);
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\n                        ");
            __builder.OpenElement(43, "td");
            __builder.AddAttribute(44, "class", "app-number");
            __builder.AddContent(45, share.CostAmount.ToString("N2"));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
