/*
 * Builds a small service provider and lets QuestPdfPlugin register its engines from an in-memory
 * licence setting, as the host does. It then renders invoices and list exports to PDF and reads
 * the pages back with PDFsharp. The first test clears QuestPDF's licence and expects both engines
 * to refuse. The others set the Community licence and check paging, page labels, repeated headers
 * and that every row's text is present. Pages and Strings turn each page's content stream into one
 * string of its text operands for those checks.
 */
using System.Globalization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Plugins;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Printing.QuestPdf;

namespace PrileNix.Printing.Tests;

/// <summary>
/// PrileNix.Printing.QuestPdf's engines as the host gets them: registered by QuestPdfPlugin.ConfigureServices, with the host's
/// localizer. (PrileNix.Infrastructure's PrintService reads its settings and the company from the database, so it is left out.)
/// One class, so the tests run one after another over QuestPDF's process-wide licence.
/// </summary>
public sealed class PrintEngineTests
{
    /// <summary>
    /// One en-US context serves all tests, so numbers and page labels format the same way each
    /// time.
    /// </summary>
    private static readonly PrintContext Context = new(CultureInfo.GetCultureInfo("en-US"),
        new CompanyInfo("Acme Sp. z o.o.", CompanyAddress.Empty, "PL1234567890"), new PrintOptions());

    private static ServiceProvider Host(string? license)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Printing:QuestPdf:License"] = license })
            .Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddCatalogLocalization();
        // The plugin's own registration decides which IPrintEngine and ITablePrintEngine the
        // provider hands out.
        new QuestPdfPlugin().ConfigureServices(new PluginServiceContext(services, configuration, new PluginManifest { Id = "questpdf" }));
        return services.BuildServiceProvider();
    }

    private static PrintDocument Invoice(int rows)
    {
        var document = new PrintDocument { Title = "Invoice", Number = "FV/1/2026" };
        document.Columns.Add(new PrintColumn("name", "Name", PrintAlign.Left, 3));
        document.Columns.Add(new PrintColumn("qty", "Qty", PrintAlign.Right));
        for (var i = 1; i <= rows; i++)
            document.Rows.Add(new Dictionary<string, string> { ["name"] = $"Item {i:000}", ["qty"] = $"{i}" });
        return document;
    }

    [Fact]
    public async Task Without_a_licence_setting_printing_is_refused()
    {
        // The licence is process-wide, so it is reset here in case an earlier test set it.
        QuestPDF.Settings.License = null;   // as in a fresh process
        using var host = Host(null);
        var table = new PrintTable { Title = "Orders" };

        // The document engine is picked by name among all registered IPrintEngine services; Single
        // fails unless exactly one is called questpdf.
        var print = await Assert.ThrowsAsync<DomainException>(() => host.GetServices<IPrintEngine>().Single(e => e.Name == "questpdf")
            .RenderAsync(Invoice(1), Context, null, PrintFormat.Pdf, default));
        var export = await Assert.ThrowsAsync<DomainException>(() => host.GetRequiredService<ITablePrintEngine>()
            .RenderAsync(table, Context, default));

        Assert.Equal("print_license_not_configured", print.Code);
        Assert.Equal("print_license_not_configured", export.Code);
    }

    [Fact]
    public async Task A_long_document_breaks_into_numbered_pages_with_every_row()
    {
        using var host = Host("Community");
        var engine = host.GetServices<IPrintEngine>().Single(e => e.Name == "questpdf");

        byte[] pdf;
        // Rendering inside UseCulture makes formatting follow the context's en-US culture.
        using (Context.UseCulture())
            pdf = await engine.RenderAsync(Invoice(120), Context, null, PrintFormat.Pdf, default);

        var pages = Pages(pdf);
        // 120 rows must overflow one page, or the per-page checks would prove nothing.
        Assert.True(pages.Count > 1);
        for (var i = 0; i < pages.Count; i++)
        {
            // Each page carries its own label; the second of three pages, for example, reads "Page
            // 2 of 3".
            Assert.Contains($"Page {i + 1} of {pages.Count}", pages[i]);
            Assert.Contains("Invoice", pages[i]);
            Assert.Contains("Name", pages[i]);   // the table header repeats
        }
        var all = string.Join("\n", pages);
        // Every row from Item 001 to Item 120 must appear somewhere in the joined text of all
        // pages.
        Assert.All(Enumerable.Range(1, 120), i => Assert.Contains($"Item {i:000}", all));
    }

    [Fact]
    public async Task A_list_export_renders_its_title_groups_and_rows()
    {
        using var host = Host("Community");
        var table = new PrintTable { Title = "Orders", Landscape = true };
        table.Fields.Add(new PrintField("Period", "2026-01"));
        table.Columns.Add(new PrintColumn("number", "Number"));
        table.Columns.Add(new PrintColumn("total", "Total", PrintAlign.Right));
        // A row with no cells and a heading stands for a group title above the rows that follow.
        table.Rows.Add(new PrintTableRow([], Heading: "Customer Alpha"));
        for (var i = 1; i <= 80; i++)
            table.Rows.Add(new PrintTableRow([new($"ZA/{i}"), new($"{i * 10}.00", Bold: i == 80)]));

        byte[] pdf;
        using (Context.UseCulture())
            pdf = await host.GetRequiredService<ITablePrintEngine>().RenderAsync(table, Context, default);

        var pages = Pages(pdf);
        var all = string.Join("\n", pages);
        Assert.True(pages.Count > 1);
        Assert.Contains($"Page {pages.Count} of {pages.Count}", pages[^1]);
        Assert.Contains("Orders", pages[0]);
        Assert.Contains("2026-01", pages[0]);
        Assert.Contains("Customer Alpha", all);
        Assert.Contains("ZA/1", all);
        // The last row, i = 80, has the total 80 * 10 = 800.00 and is the one marked bold.
        Assert.Contains("800.00", all);
    }

    /// <summary>The text of each page, as PDFsharp reads it back.</summary>
    private static List<string> Pages(byte[] pdf)
    {
        // The PDF is opened from memory in Import mode so that each page's content stream can be
        // parsed.
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        // The text pieces of each page are joined with "|" into one string per page, in page
        // order.
        return document.Pages.Cast<PdfPage>().Select(p => string.Join("|", Strings(ContentReader.ReadContent(p)))).ToList();
    }

    /// <summary>
    /// Walks the parsed content tree: a string yields its value, sequences and operators recurse
    /// into their parts, and anything else yields nothing.
    /// </summary>
    private static IEnumerable<string> Strings(CObject content) => content switch
    {
        CString text => [text.Value],
        CSequence sequence => sequence.SelectMany(Strings),
        COperator op => op.Operands.SelectMany(Strings),
        _ => []
    };
}
