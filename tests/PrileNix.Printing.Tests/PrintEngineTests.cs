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

/// <summary>032's engines as the host gets them: from QuestPdfPlugin.ConfigureServices, with the host's localizer.
/// One class, so the tests run one after another over QuestPDF's process-wide licence.</summary>
public sealed class PrintEngineTests
{
    private static readonly PrintContext Context = new(CultureInfo.GetCultureInfo("en-US"),
        new CompanyInfo("Acme Sp. z o.o.", CompanyAddress.Empty, "PL1234567890"), new PrintOptions());

    private static ServiceProvider Host(string? license)
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Printing:QuestPdf:License"] = license })
            .Build();
        var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddCatalogLocalization();
        new QuestPdfPlugin().ConfigureServices(new PluginServiceContext(services, configuration, new PluginManifest { Id = "questpdf" }));
        return services.BuildServiceProvider();
    }

    [Fact]
    public void Dump()
    {
        using var host = Host("Community");
        var engine = host.GetServices<IPrintEngine>().Single(e => e.Name == "questpdf");
        var document = new PrintDocument { Title = "Invoice", Number = "FV/1/2026" };
        document.Columns.Add(new PrintColumn("name", "Name", PrintAlign.Left, 3));
        for (var i = 1; i <= 120; i++)
            document.Rows.Add(new Dictionary<string, string> { ["name"] = $"Item {i:000}" });
        byte[] pdf;
        using (Context.UseCulture())
            pdf = engine.RenderAsync(document, Context, null, PrintFormat.Pdf, default).GetAwaiter().GetResult();
        File.WriteAllBytes("/tmp/q.pdf", pdf);
        foreach (var t in Pages(pdf)) Console.WriteLine("PAGE: " + t);
    }

    private static List<string> Pages(byte[] pdf)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return document.Pages.Cast<PdfPage>().Select(p => string.Join("|", Strings(ContentReader.ReadContent(p)))).ToList();
    }

    private static IEnumerable<string> Strings(CObject content) => content switch
    {
        CString s => [s.Value],
        CSequence sequence => sequence.SelectMany(Strings),
        COperator op => op.Operands.SelectMany(Strings),
        _ => []
    };
}
