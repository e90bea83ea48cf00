/*
 * Shows how a sales document has been settled. On every parameter change the component rechecks
 * the cash permission and loads the settlement for the supplied document id from the finance API.
 * It then renders a heading, summary rows, a status badge, a date-ordered table of allocations
 * and, when allowed, links to pay by cash or bank. Loading resets the settlement first, so nothing
 * renders until a fetch succeeds. A failed API call leaves the panel empty instead of showing an
 * error. Summary rows come from a helper wrapped in regions, so its fixed sequence numbers cannot
 * clash with the caller's.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Navigation;
using PrileNix.Contracts.Localization;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

public class DocumentSettlementPanel : PluginComponentBase
{
    [Parameter] public Guid? DocumentId { get; set; }
    [Parameter] public PrileNix.Sales.Contracts.SalesDocumentType? DocumentType { get; set; }

    /// <summary>
    /// Null means nothing is rendered: there is no document id, the request failed, or loading has
    /// not finished.
    /// </summary>
    private SettlementDto? _settlement;
    private bool _canPay;

    protected override async Task OnParametersSetAsync()
    {
        // The permission is checked before the id test, so _canPay stays current even when the id
        // is absent.
        _canPay = await HasPermissionAsync("finance.cash.operate");
        // Clearing here keeps the previous document's settlement from staying on screen while the
        // new one loads, or after the id becomes null.
        _settlement = null;
        if (DocumentId is not { } documentId)
            return;

        try
        {
            _settlement = await Api.GetAsync<SettlementDto>($"api/finance/settlements/source/{documentId}");
        }
        catch (ApiException)
        {
            // Only ApiException is caught, for example a document with no settlement, and the
            // panel then renders nothing. Any other exception still propagates.
            _settlement = null;
        }
    }

    /// <summary>
    /// Sequence numbers are literal constants per call site, which Blazor's diffing relies on to
    /// match frames between renders. Allocation rows repeat the same numbers on each loop pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_settlement is { } settlement)
        {
            __builder.OpenElement(0, "h3");
            __builder.AddContent(1, (string)L["Finance.Settlement"]);
            __builder.AddContent(2, " ");
            __builder.AddContent(3, settlement.Number);
            __builder.CloseElement();

            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "app-summary");
            // "N2" uses the current culture. For example, 1234.5 becomes "1,234.50" under en-US.
            // Only the remaining amount is passed strong=true and is emphasised.
            AddSummaryRow(__builder, 6, "Finance.Settlement.Amount", settlement.Amount.ToString("N2"), false);
            AddSummaryRow(__builder, 7, "Finance.Settlement.Settled", settlement.SettledAmount.ToString("N2"), false);
            AddSummaryRow(__builder, 8, "Finance.Settlement.Remaining", settlement.Remaining.ToString("N2"), true);
            AddSummaryRow(__builder, 9, "Finance.Settlement.DueDate", settlement.DueDate.ToString("d"), false);
            // The foreign-currency row appears only when a currency is set. If CurrencyRemaining
            // is null, the `?.` yields null and the amount is left blank before the currency code.
            if (settlement.Currency is not null)
            {
                __builder.OpenElement(10, "div");
                __builder.OpenElement(11, "span");
                __builder.AddAttribute(12, "class", "app-label");
                __builder.AddContent(13, (string)L["Finance.Settlement.CurrencyRemaining"]);
                __builder.CloseElement();
                __builder.OpenElement(14, "strong");
                __builder.AddContent(15, settlement.CurrencyRemaining?.ToString("N2"));
                __builder.AddContent(16, " ");
                __builder.AddContent(17, settlement.Currency);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.OpenElement(18, "div");
            __builder.OpenElement(19, "span");
            __builder.AddAttribute(20, "class", StatusCss(settlement));
            __builder.AddContent(21, L.Enum(settlement.Status));
            __builder.CloseElement();
            // The overdue badge appears only for a positive day count. The count is passed as a
            // format argument to the localized text.
            if (settlement.DaysOverdue > 0)
            {
                __builder.OpenElement(22, "span");
                __builder.AddAttribute(23, "class", "app-badge app-badge-danger");
                __builder.AddContent(24, (string)L["Finance.Settlement.OverdueDays", settlement.DaysOverdue]);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // An empty allocation list shows a message instead of an empty table.
            if (settlement.Allocations.Count == 0)
            {
                __builder.OpenElement(25, "p");
                __builder.AddAttribute(26, "class", "app-message");
                __builder.AddContent(27, (string)L["Finance.Settlement.NoAllocations"]);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(28, "table");
                __builder.AddAttribute(29, "class", "app-lines");
                __builder.OpenElement(30, "thead");
                __builder.OpenElement(31, "tr");
                __builder.OpenElement(32, "th");
                __builder.AddContent(33, (string)L["Common.Date"]);
                __builder.CloseElement();
                __builder.OpenElement(34, "th");
                __builder.AddContent(35, (string)L["Finance.Allocation.Counterpart"]);
                __builder.CloseElement();
                __builder.OpenElement(36, "th");
                __builder.AddAttribute(37, "class", "app-number");
                __builder.AddContent(38, (string)L["Finance.Settlement.Amount"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.OpenElement(39, "tbody");
                // Rows are sorted by date ascending. OrderBy is stable, so allocations on the same
                // date keep their list order.
                foreach (var allocation in settlement.Allocations.OrderBy(a => a.Date))
                {
                    __builder.OpenElement(40, "tr");
                    __builder.OpenElement(41, "td");
                    __builder.AddContent(42, allocation.Date.ToString("d"));
                    __builder.CloseElement();
                    __builder.OpenElement(43, "td");
                    // The counterpart number becomes a link to the operation only when an
                    // operation id exists. Otherwise it is plain text.
                    if (allocation.OperationId is { } operationId)
                    {
                        __builder.OpenComponent<InternalLink>(44);
                        __builder.AddComponentParameter(45, "Href", $"finance/operations/{operationId}");
                        // The child fragment gets its own builder, so its sequence 0 does not
                        // collide with the outer numbering.
                        __builder.AddAttribute(46, "ChildContent", (RenderFragment)(link => link.AddContent(0, allocation.CounterpartNumber)));
                        __builder.CloseComponent();
                    }
                    else
                    {
                        __builder.AddContent(47, allocation.CounterpartNumber);
                    }
                    // A compensation link is appended after a separator and can appear alongside
                    // either form of the counterpart.
                    if (allocation.CompensationId is { } compensationId)
                    {
                        __builder.AddMarkupContent(48, "<span> · </span>");
                        __builder.OpenComponent<InternalLink>(49);
                        __builder.AddComponentParameter(50, "Href", $"finance/compensations/{compensationId}");
                        __builder.AddAttribute(51, "ChildContent", (RenderFragment)(link => link.AddContent(0, allocation.CompensationNumber)));
                        __builder.CloseComponent();
                    }
                    __builder.CloseElement();
                    __builder.OpenElement(52, "td");
                    __builder.AddAttribute(53, "class", "app-number");
                    // The paid amount takes precedence. Amount is shown only when PaidAmount is
                    // null.
                    __builder.AddContent(54, (allocation.PaidAmount ?? allocation.Amount).ToString("N2"));
                    // The foreign amount is labelled with the settlement's currency, not a
                    // per-allocation one.
                    if (allocation.CurrencyAmount is { } currencyAmount)
                    {
                        __builder.OpenElement(55, "div");
                        __builder.AddAttribute(56, "class", "app-message");
                        __builder.AddContent(57, currencyAmount.ToString("N2"));
                        __builder.AddContent(58, " ");
                        __builder.AddContent(59, settlement.Currency);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // The pay links need the cash permission and a positive remainder. A zero or negative
            // remainder hides them. Both links carry the settlement id as a query parameter.
            if (_canPay && settlement.Remaining > 0)
            {
                __builder.OpenElement(60, "div");
                __builder.AddAttribute(61, "class", "app-toolbar");
                __builder.OpenElement(62, "a");
                __builder.AddAttribute(63, "class", "e-btn e-small e-primary");
                __builder.AddAttribute(64, "href", $"finance/cash?settlement={settlement.Id}");
                __builder.AddContent(65, (string)L["Finance.Settlement.PayCash"]);
                __builder.CloseElement();
                __builder.OpenElement(66, "a");
                __builder.AddAttribute(67, "class", "e-btn e-small");
                __builder.AddAttribute(68, "href", $"finance/bank?settlement={settlement.Id}");
                __builder.AddContent(69, (string)L["Finance.Settlement.PayBank"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }

    /// <summary>
    /// OpenRegion with the caller's sequence gives the inner numbers 0–6 their own scope. The four
    /// calls with sequences 6–9 can therefore all reuse 0–6 without colliding with each other or
    /// the surrounding frames.
    /// </summary>
    private void AddSummaryRow(RenderTreeBuilder builder, int sequence, string labelKey, string value, bool strong)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "span");
        builder.AddAttribute(2, "class", "app-label");
        builder.AddContent(3, (string)L[labelKey]);
        builder.CloseElement();
        // Sequences 4–5 and 6 belong to different branches, so switching the strong flag between
        // renders replaces the frames instead of patching them in place.
        if (strong)
        {
            builder.OpenElement(4, "strong");
            builder.AddContent(5, value);
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(6, value);
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Status arms are matched before the overdue check. For example, a partially settled document
    /// 5 days overdue still gets the warning class, while its separate overdue badge shows the
    /// days. Only statuses other than Settled and PartiallySettled turn red when overdue.
    /// </summary>
    private static string StatusCss(SettlementDto settlement) => settlement.Status switch
    {
        SettlementStatus.Settled => "app-badge app-badge-success",
        SettlementStatus.PartiallySettled => "app-badge app-badge-warning",
        _ => settlement.DaysOverdue > 0 ? "app-badge app-badge-danger" : "app-badge",
    };
}
