/*
 * Lists cash and bank registers with their balance and today's income and expense. LoadAsync turns
 * the optional 'type' setting into a query filter and fetches a list of RegisterBalanceDto.
 * BuildRenderTree renders, in order of precedence, an error, a loading message, an empty-state
 * message, or a table with one row per register in the order the API returned them.
 */
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client.Widgets;

/// <summary>Dashboard-widget: saldo per kas-/bankregister met ontvangsten en uitgaven van vandaag (registers zonder open rapport krijgen een melding).</summary>
public class BalancesWidget : DashboardWidgetBase
{
    /// <summary>
    /// Starts as an empty list, so a render before the first load never dereferences null.
    /// </summary>
    private List<RegisterBalanceDto> _balances = [];

    protected override async Task LoadAsync()
    {
        // If Text returns null, the string "All" is parsed instead. The query gets ?type=<name>
        // only when the text parses as a RegisterType, and an unparsable value drops the filter
        // entirely rather than failing.
        var query = Enum.TryParse<RegisterType>(Text("type") ?? "All", out var type) ? $"?type={type}" : "";
        _balances = await Api.GetAsync<List<RegisterBalanceDto>>("api/finance/cash/balances" + query);
    }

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

        // An empty result gets a message instead of a table with only a header row.
        if (_balances.Count == 0)
        {
            __builder.OpenElement(6, "p");
            __builder.AddAttribute(7, "class", "app-message");
            __builder.AddContent(8, L["Finance.Balances.None"]);
            __builder.CloseElement();
            return;
        }

        __builder.OpenElement(9, "table");
        __builder.AddAttribute(10, "class", "app-lines app-ranking");
        __builder.OpenElement(11, "thead");
        __builder.OpenElement(12, "tr");
        __builder.OpenElement(13, "th");
        __builder.AddContent(14, L["Finance.Register"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\n                ");
        __builder.OpenElement(16, "th");
        __builder.AddAttribute(17, "class", "app-number");
        __builder.AddContent(18, L["Finance.Report.Balance"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(19, "\n                ");
        __builder.OpenElement(20, "th");
        __builder.AddAttribute(21, "class", "app-number");
        __builder.AddContent(22, L["Finance.Balances.Today"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(23, "\n        ");
        __builder.OpenElement(24, "tbody");
        // The same sequence numbers repeat on every iteration. With no key set, Blazor matches
        // rows by position, so reordering rows re-renders them in place.
        foreach (var balance in _balances)
        {
            __builder.OpenElement(25, "tr");
            __builder.OpenElement(26, "td");
            __builder.OpenElement(27, "a");
            // Cash registers link to the cash page, and every other register type links to the
            // bank page.
            __builder.AddAttribute(28, "href", balance.Type == RegisterType.Cash ? "finance/cash" : "finance/bank");
            __builder.AddContent(29, balance.Code);
            __builder.CloseElement();
            __builder.AddContent(30, " ");
            __builder.AddContent(31, balance.Name);
            // The note is appended inside the name cell only when the register has no open report.
            if (!balance.HasOpenReport)
            {
                __builder.OpenElement(32, "span");
                __builder.AddAttribute(33, "class", "app-message");
                __builder.AddContent(34, " (");
                __builder.AddContent(35, L["Finance.Report.NoneOpen"]);
                __builder.AddContent(36, ")");
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(37, "\n                    ");
            __builder.OpenElement(38, "td");
            __builder.AddAttribute(39, "class", "app-number");
            __builder.OpenElement(40, "strong");
            __builder.AddContent(41, balance.Balance.ToString("N2"));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\n                    ");
            __builder.OpenElement(43, "td");
            __builder.AddAttribute(44, "class", "app-number");
            // Income is prefixed with "+", and the expense follows after a literal " / −"
            // separator. The signs are text, not taken from the values, so both figures read as
            // magnitudes.
            __builder.AddContent(45, "+");
            __builder.AddContent(46, balance.TodayIncome.ToString("N2"));
            __builder.AddMarkupContent(47, " / −");
            __builder.AddContent(48, balance.TodayExpense.ToString("N2"));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
