/*
 * Fetches a top-N ranking for one subject and period from the sales stats API and renders it as a
 * numbered table. LoadAsync reads the settings and stores the response along with the measure and
 * subject. BuildRenderTree reads those fields to draw a header, then either a no-data message or
 * one row per item with its name, share bar, amount and share percent.
 */
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Localization;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Widgets;

// Top N entries of the period for the chosen subject, shown as a plain
// ranked list. Each row has a proportional share bar, so the tile needs
// no legend.
public class SalesRankingWidget : DashboardWidgetBase
{
    /// <summary>
    /// Null until the first response arrives. While it is null the render shows the loading text.
    /// </summary>
    private SalesRankingResponse? _ranking;
    /// <summary>
    /// Sent with the request and also used to pick the amount shown in each row.
    /// </summary>
    private SalesMeasure _measure;
    private SalesRankingSubject _subject;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Error is not null)
        {
            __builder.OpenElement(0, "p"); __builder.AddAttribute(1, "class", "app-error"); __builder.AddContent(2, Error); __builder.CloseElement();
        }
        else if (Loading || _ranking is null)
        {
            __builder.OpenElement(3, "p"); __builder.AddAttribute(4, "class", "app-message"); __builder.AddContent(5, (string)L["Common.Loading"]); __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(6, "div"); __builder.AddAttribute(7, "class", "app-message");
            // The header shows the date range the response returned, not the requested period key.
            __builder.AddContent(8, L.Enum(_subject)); __builder.AddMarkupContent(9, " · "); __builder.AddContent(10, DashboardWidgetBase.Range(_ranking.From, _ranking.To));
            __builder.CloseElement();

            if (_ranking.Items.Count == 0)
            {
                __builder.OpenElement(11, "p"); __builder.AddAttribute(12, "class", "app-message"); __builder.AddContent(13, (string)L["Widget.NoData"]); __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(14, "table"); __builder.AddAttribute(15, "class", "app-lines app-ranking");
                __builder.OpenElement(16, "tbody");
                // Rows keep the order the response lists them in, and each rank is the index plus
                // one.
                for (var i = 0; i < _ranking.Items.Count; i++)
                {
                    var item = _ranking.Items[i];
                    __builder.OpenElement(17, "tr");
                    __builder.OpenElement(18, "td"); __builder.AddAttribute(19, "class", "app-number"); __builder.AddContent(20, i + 1); __builder.AddContent(21, "."); __builder.CloseElement();
                    __builder.AddMarkupContent(22, "\n                        ");
                    __builder.OpenElement(23, "td");
                    __builder.OpenElement(24, "div"); __builder.AddContent(25, item.Name); __builder.CloseElement();
                    __builder.AddMarkupContent(26, "\n                            ");
                    __builder.OpenElement(27, "div"); __builder.AddAttribute(28, "class", "app-share");
                    // Width turns the item's share into the bar's CSS width, which is why the list
                    // needs no legend.
                    __builder.OpenElement(29, "span"); __builder.AddAttribute(30, "style", "width:" + SalesWidgetText.Width(item.Share)); __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(31, "\n                        ");
                    // Only Gross selects the gross amount, and every other measure shows Net.
                    __builder.OpenElement(32, "td"); __builder.AddAttribute(33, "class", "app-number"); __builder.AddContent(34, SalesWidgetText.Money(_measure == SalesMeasure.Gross ? item.Gross : item.Net)); __builder.CloseElement();
                    __builder.AddMarkupContent(35, "\n                        ");
                    // Share is a fraction scaled to a percent here, so a share of 0.25 is passed
                    // as 25.
                    __builder.OpenElement(36, "td"); __builder.AddAttribute(37, "class", "app-number app-message"); __builder.AddContent(38, SalesWidgetText.Percent(item.Share * 100m)); __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
    }

    protected override async Task LoadAsync()
    {
        _measure = Choice("measure", SalesMeasure.Net);
        _subject = Choice("subject", SalesRankingSubject.Products);
        // The defaults are Products, Net, the top 5 entries and "this-month". The warehouse filter
        // comes from the Id setting.
        _ranking = await Api.PostAsync<SalesRankingResponse>("api/sales/stats/ranking",
            new SalesRankingRequest(Period("period", "this-month"), _subject, _measure, Number("top", 5), Id("warehouse")));
    }
}
