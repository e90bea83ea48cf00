/*
 * Renders the ReceiptPrinterChoice component with bUnit against a fake API client that answers
 * only the printer lists of two points, and treats the text "Fiscal.ReceiptPrinter" in the markup
 * as the sign that the choice is shown. xUnit makes a new instance of the class for each test, so
 * a test can change `_printers` or `_slow` before rendering without touching the others. The fake
 * client reads those fields on each call, so a change made between two renders takes effect on the
 * next load. The last test delays one point's load until the component has switched to another
 * point.
 */
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Client;
using PrileNix.Fiscal.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Contracts.Client.Tests;

namespace PrileNix.Fiscal.Client.Tests;

/// <summary>
/// The receipt printer choice in the direct sale: offered only when a receipt will print (as the
/// server's FiscalService.ReceiptPrinterAsync decides) and the point has more than one printer.
/// </summary>
public class ReceiptPrinterChoiceTests : BunitContext
{
    /// <summary>
    /// Point is the point every test renders. Other answers at once with the Left/Right pair and is
    /// used only in the point-switch test.
    /// </summary>
    private static readonly Guid Point = Guid.NewGuid(), Other = Guid.NewGuid();
    private static readonly FiscalPointPrinterDto Front = new(Guid.NewGuid(), "Front", true);
    private static readonly FiscalPointPrinterDto Back = new(Guid.NewGuid(), "Back", false);
    private static readonly FiscalPointPrinterDto Left = new(Guid.NewGuid(), "Left", true);
    private static readonly FiscalPointPrinterDto Right = new(Guid.NewGuid(), "Right", false);
    /// <summary>
    /// The default answer for Point: two printers and no receipt for a consumer invoice. Tests
    /// replace it before they render.
    /// </summary>
    private FiscalPointPrintersDto _printers = new([Front, Back], ReceiptForConsumerInvoice: false);
    /// <summary>
    /// When set, the fake client waits on this source before it answers Point's list, so a test
    /// decides when that load finishes.
    /// </summary>
    private TaskCompletionSource<FiscalPointPrintersDto>? _slow;

    public ReceiptPrinterChoiceTests()
    {
        // In loose mode, JS calls that have no setup return a default value instead of failing;
        // only the switch test sets up localStorage.getItem.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IStringLocalizer, ClientTest.KeyLocalizer>();
        // The fake client gets the test instance itself, so it reads the fields when a request is
        // made, not when the service is registered.
        Services.AddSingleton<IApiClient>(new PrintersApi(this));
        Services.AddFallbackServiceProvider(new ClientTest.Nothing());
    }

    private IRenderedComponent<ReceiptPrinterChoice> Render(SalesDocumentType type, string? taxId = null) =>
        Render<ReceiptPrinterChoice>(p => p
            .Add(c => c.PointOfSaleId, Point)
            .Add(c => c.DocumentType, type)
            .Add(c => c.CustomerTaxId, taxId));

    [Fact]
    public void A_receipt_at_a_point_with_two_printers_offers_them() =>
        Assert.Contains("Fiscal.ReceiptPrinter", Render(SalesDocumentType.Receipt).Markup);

    /// <summary>
    /// The customer's tax id makes this an invoice for a company, for which no receipt is printed.
    /// </summary>
    [Fact]
    public void An_invoice_for_a_company_prints_no_receipt() =>
        Assert.DoesNotContain("Fiscal.ReceiptPrinter", Render(SalesDocumentType.Invoice, "5260250274").Markup);

    [Fact]
    public void A_consumer_invoice_offers_the_printers_only_when_the_settings_ask_for_a_receipt()
    {
        Assert.DoesNotContain("Fiscal.ReceiptPrinter", Render(SalesDocumentType.Invoice).Markup);
        // The with expression builds a new record; the next render's request sees the setting
        // turned on.
        _printers = _printers with { ReceiptForConsumerInvoice = true };
        Assert.Contains("Fiscal.ReceiptPrinter", Render(SalesDocumentType.Invoice).Markup);
    }

    [Fact]
    public void A_single_printer_asks_nothing()
    {
        // With one printer there is nothing to choose, even though a receipt will print.
        _printers = new([Front], false);
        Assert.DoesNotContain("Fiscal.ReceiptPrinter", Render(SalesDocumentType.Receipt).Markup);
    }

    [Fact]
    public async Task A_load_for_a_point_left_meanwhile_neither_shows_nor_announces_its_printers()
    {
        // Holds Point's load open until the test completes it.
        _slow = new();
        // A choice stored for Point names Front, so Front would be picked and announced if the
        // stale load were applied.
        JSInterop.Setup<string?>("localStorage.getItem", "fiscal.receipt-printer." + Point).SetResult(Front.Id.ToString());
        var announced = new List<Guid?>();
        var cut = Render<ReceiptPrinterChoice>(p => p
            .Add(c => c.PointOfSaleId, Point)
            .Add(c => c.DocumentType, SalesDocumentType.Receipt)
            .Add(c => c.OnReceiptPrinterChosen, id => announced.Add(id)));
        // Switches to Other while Point's load still waits; Other's list is returned at once.
        cut.Render(p => p.Add(c => c.PointOfSaleId, Other));

        // Completes the stale load on the renderer's dispatcher, after the switch.
        await cut.InvokeAsync(() => _slow.SetResult(_printers));

        Assert.Contains("Left", cut.Markup);
        Assert.DoesNotContain("Front", cut.Markup);
        // Exactly one announcement, and it is null; nothing is announced for Front.
        Assert.Equal([null], announced);
    }

    private sealed class PrintersApi(ReceiptPrinterChoiceTests test) : IApiClient
    {
        /// <summary>
        /// Answers by URL: Point gets `_slow`'s result if it is set, otherwise `_printers`; Other
        /// gets Left and Right; any other URL throws with that URL, so an unexpected request fails
        /// the test. The cast goes through object because T is generic.
        /// </summary>
        public async Task<T> GetAsync<T>(string url, CancellationToken ct = default) =>
            url == $"api/fiscal/points/{Point}/printers" ? (T)(object)(test._slow is { } slow ? await slow.Task : test._printers)
            : url == $"api/fiscal/points/{Other}/printers" ? (T)(object)new FiscalPointPrintersDto([Left, Right], false)
            : throw new InvalidOperationException(url);
        /// <summary>
        /// Every write call throws, so the component can only read.
        /// </summary>
        public Task<T> PostAsync<T>(string url, object? body = null, CancellationToken ct = default) => throw new InvalidOperationException(url);
        public Task PostAsync(string url, object? body = null, CancellationToken ct = default) => throw new InvalidOperationException(url);
        public Task PutAsync(string url, object body, CancellationToken ct = default) => throw new InvalidOperationException(url);
        public Task DeleteAsync(string url, CancellationToken ct = default) => throw new InvalidOperationException(url);
        public Task<byte[]> GetBytesAsync(string url, CancellationToken ct = default) => throw new InvalidOperationException(url);
    }
}
