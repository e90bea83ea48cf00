/*
 * Lists the customers with overdue amounts, linked to their customer pages. LoadAsync asks the
 * stats API for the top N debtors, with N taken from the 'top' setting and forced into 1–50.
 * BuildRenderTree shows, in order of precedence, an error, a loading message, an empty-state
 * message, or a table of name, overdue amount and age of the oldest overdue item, in the order the
 * API returned them.
 */
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client.Widgets;

/// <summary>Dashboard-widget: debiteuren met de hoogste achterstand, top N via instelling ‘top’ (1–50).</summary>
public class DebtorsWidget : DashboardWidgetBase
{
    /// <summary>
    /// Starts empty, so the empty-state branch covers both "nothing loaded" and "no debtors".
    /// </summary>
    private List<DebtorDto> _debtors = [];

    /// <summary>
    /// Math.Clamp keeps the requested count in range. For example, a setting of 0 sends top=1 and a
    /// setting of 80 sends top=50, while 5 is the value passed as the default.
    /// </summary>
    protected override async Task LoadAsync()
        => _debtors = await Api.GetAsync<List<DebtorDto>>($"api/finance/stats/debtors?top={Math.Clamp(Number("top", 5), 1, 50)}");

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

        if (Loading)
        {
            __builder.OpenElement(3, "p");
            __builder.AddAttribute(4, "class", "app-message");
            __builder.AddContent(5, L["Common.Loading"]);
            __builder.CloseElement();
            return;
        }

        if (_debtors.Count == 0)
        {
            __builder.OpenElement(6, "p");
            __builder.AddAttribute(7, "class", "app-message");
            __builder.AddContent(8, L["Finance.Debtors.None"]);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(9, "table");
        __builder.AddAttribute(10, "class", "app-lines app-ranking");
        __builder.OpenElement(11, "thead");
        __builder.OpenElement(12, "tr");
        __builder.OpenElement(13, "th");
        __builder.AddContent(14, L["Sales.Customer"]);
        __builder.CloseElement();
        __builder.OpenElement(15, "th");
        __builder.AddAttribute(16, "class", "app-number");
        __builder.AddContent(17, L["Finance.Summary.Overdue"]);
        __builder.CloseElement();
        __builder.OpenElement(18, "th");
        __builder.AddAttribute(19, "class", "app-number");
        __builder.AddContent(20, L["Finance.Debtors.Oldest"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(21, "\n        ");
        __builder.OpenElement(22, "tbody");
        // Rows repeat the same sequence numbers per iteration and are matched by position, since
        // no key is set.
        foreach (var debtor in _debtors)
        {
            __builder.OpenElement(23, "tr");
            __builder.OpenElement(24, "td");
            __builder.OpenElement(25, "a");
            // The customer id goes straight into the route, so each name opens that customer's
            // page.
            __builder.AddAttribute(26, "href", $"sales/customers/{debtor.CustomerId}");
            __builder.AddContent(27, debtor.CustomerName);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(28, "\n                    ");
            __builder.OpenElement(29, "td");
            __builder.AddAttribute(30, "class", "app-number");
            __builder.AddContent(31, debtor.Overdue.ToString("N2"));
            __builder.CloseElement();
            __builder.AddMarkupContent(32, "\n                    ");
            __builder.OpenElement(33, "td");
            __builder.AddAttribute(34, "class", "app-number");
            // The day count is passed as an argument to the localized text, which decides how the
            // number is worded.
            __builder.AddContent(35, L["Finance.Settlement.OverdueDays", debtor.OldestDaysOverdue]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
