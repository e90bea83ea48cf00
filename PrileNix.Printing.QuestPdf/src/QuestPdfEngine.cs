/*
 * Renders a PrintDocument to PDF bytes with QuestPDF's fluent API, laying out one A4 page template
 * with header, content and footer from the document's data and the context's company details and
 * options. RenderAsync first makes sure a QuestPDF license is set from configuration, then
 * resolves the three localized strings used for paging and the payment heading, then runs the
 * synchronous Render on the thread pool. Render drops hidden columns, then draws parties, the item
 * table, the VAT summary beside the totals, payment fields, notes, codes, signatures and footer
 * texts. The Has helper decides throughout whether a blank value is skipped.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PrileNix.Contracts.Server;
using PrileNix.Domain;

namespace PrileNix.Printing.QuestPdf;

/// <summary>
/// Both the template and format arguments of RenderAsync go unused, and the output is always a PDF
/// built in code.
/// </summary>
internal sealed class QuestPdfEngine : IPrintEngine
{
    private readonly IStringLocalizer _localizer;
    private readonly IConfiguration _configuration;

    public const string EngineName = "questpdf";
    /// <summary>
    /// Configuration key that EnsureLicense reads; its value must be one of three exact license
    /// names.
    /// </summary>
    public const string LicenseSetting = "Printing:QuestPdf:License";

    /// <summary>
    /// QuestPDF.Settings.License is process-wide static state, so one static lock for all instances
    /// keeps the null check and the assignment in EnsureLicense together.
    /// </summary>
    private static readonly Lock LicenseLock = new();

    public QuestPdfEngine(IStringLocalizer localizer, IConfiguration configuration)
    {
        _localizer = localizer;
        _configuration = configuration;
    }

    public string Name => EngineName;

    public bool UsesTemplates => false;

    public Task<byte[]> RenderAsync(PrintDocument document, PrintContext context, PrintTemplate? template,
        PrintFormat format, CancellationToken cancellationToken)
    {
        // Runs before Task.Run, so a missing license throws the DomainException straight out of
        // RenderAsync rather than from inside the returned task.
        EnsureLicense(_configuration);

        var texts = new Texts((string)_localizer["Print.Page"], (string)_localizer["Print.Of"],
            (string)_localizer["Print.Payment"]);

        // The token only stops the task if it is cancelled before the task starts; Render never
        // checks it, so a render that has started runs to the end.
        return Task.Run(() => Render(document, context, texts), cancellationToken);
    }

    internal static byte[] Render(PrintDocument document, PrintContext context, Texts texts)
    {
        // The "Lato" family named in the default text style below must be registered before the
        // document is generated.
        PrintFonts.EnsureRegistered();

        var options = context.Options;
        // Keys are compared ordinally, so "Price" does not hide a column keyed "price"; a null
        // HiddenColumns gives an empty set and every column is shown.
        var hidden = options.HiddenColumns?.ToHashSet(StringComparer.Ordinal) ?? [];
        // Keeps the document's column order; both the table header and every row walk this same
        // list, so their cells line up.
        var columns = document.Columns.Where(c => !hidden.Contains(c.Key)).ToList();
        var company = context.Company;

        return Document.Create(container => container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(28);
            // Headings add fixed offsets to this base size; with FontSize 9 the title is 17, the
            // number 12 and the subtitle 11.
            page.DefaultTextStyle(style => style.FontFamily("Lato").FontSize(options.FontSize).FontColor(Colors.Grey.Darken4));

            if (Has(options.Watermark))
            {
                // The foreground layer is drawn over the page content, so the rotated watermark
                // overlays the text.
                page.Foreground()
                    .AlignCenter()
                    .AlignMiddle()
                    .Rotate(-45)
                    .Text(options.Watermark)
                    .FontSize(140)
                    .Bold()
                    .FontColor(Colors.Red.Lighten3);
            }

            page.Header().Column(header =>
            {
                header.Item().Row(row =>
                {
                    // Vlevo v hlavičce: obrázky hlavičky, jinak logo firmy, jinak název.
                    if (document.HeaderImages.Count > 0)
                    {
                        // Each header image gets a 55-point-high slot in a fixed 130-point column;
                        // SVG is used before PNG, and an image with neither still leaves an empty
                        // padded slot.
                        row.ConstantItem(130).Column(images =>
                        {
                            foreach (var image in document.HeaderImages)
                            {
                                var item = images.Item().PaddingBottom(4).Height(55).AlignLeft().AlignMiddle();
                                if (image.Svg is { Length: > 0 } svg)
                                    item.Svg(SvgImage.FromText(svg)).FitArea();
                                else if (image.Png is { Length: > 0 } png)
                                    item.Image(png).FitArea();
                            }
                        });
                    }
                    else if (options.ShowLogo && company.Logo is { Length: > 0 } logo)
                    {
                        // Reached only when there are no header images, ShowLogo is on and the
                        // logo has bytes.
                        row.ConstantItem(130).Height(55).AlignLeft().AlignMiddle().Image(logo).FitArea();
                    }
                    else if (Has(company.Name))
                    {
                        row.ConstantItem(130).AlignMiddle().Text(company.Name).FontSize(options.FontSize + 3).SemiBold();
                    }

                    // The title block takes whatever width is left after the optional 130-point
                    // left column.
                    row.RelativeItem().AlignRight().Column(title =>
                    {
                        title.Item().AlignRight().Text(document.Title).FontSize(options.FontSize + 8).SemiBold()
                            .FontColor(Colors.Blue.Darken3);
                        if (Has(document.Subtitle))
                            title.Item().AlignRight().Text(document.Subtitle).FontSize(options.FontSize + 2).SemiBold()
                                .FontColor(Colors.Blue.Darken3);
                        if (Has(document.Number))
                            title.Item().AlignRight().Text(document.Number).FontSize(options.FontSize + 3).SemiBold();
                        if (document.HeaderCode is { } code)
                        {
                            // Kód (např. čárový kód dokumentu) v hlavičce pod textem.
                            title.Item().PaddingTop(4).AlignRight().Width(190).Height(34).Svg(SvgImage.FromText(code.Svg))
                                .FitArea();
                            // The caption is centred within the same 190-point width as the code
                            // above, so it sits directly under it.
                            title.Item().PaddingBottom(4).AlignRight().Width(190).AlignCenter().Text(code.Caption)
                                .FontSize(options.FontSize + 1);
                        }

                        // A field with a blank value is left out entirely, label included.
                        foreach (var field in document.Fields.Where(f => Has(f.Value)))
                            title.Item().AlignRight().Text(text =>
                            {
                                text.Span(field.Label + ": ").FontColor(Colors.Grey.Darken1);
                                text.Span(field.Value);
                            });
                    });
                });

                header.Item().PaddingTop(8).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
            });

            page.Content().PaddingVertical(10).Column(content =>
            {
                if (document.Parties.Count > 0)
                {
                    content.Item().PaddingBottom(12).Row(row =>
                    {
                        // Every party gets an equal share of the row width, however many there
                        // are.
                        foreach (var party in document.Parties)
                            row.RelativeItem().PaddingRight(10).Column(p =>
                            {
                                if (Has(party.Role))
                                    p.Item().Text(party.Role).FontColor(Colors.Grey.Darken1).SemiBold();
                                if (Has(party.Name))
                                    p.Item().Text(party.Name).SemiBold();
                                foreach (var line in party.Lines.Where(Has))
                                    p.Item().Text(line);
                                if (Has(party.TaxId))
                                    p.Item().Text(party.TaxId);
                            });
                    });
                }

                // The whole table is left out when no columns remain after hiding, even if the
                // document has rows.
                if (columns.Count > 0)
                {
                    content.Item().Table(table =>
                    {
                        table.ColumnsDefinition(definition =>
                        {
                            foreach (var column in columns)
                                definition.RelativeColumn(Math.Max(0.3f, column.Width));
                        });

                        table.Header(head =>
                        {
                            foreach (var column in columns)
                            {
                                var cell = Align(head.Cell().Background(Colors.Grey.Lighten3).Padding(4), column.Align);
                                // The header cell is created even when the label is blank, so the
                                // header keeps one cell per column.
                                if (Has(column.Label))
                                    cell.Text(column.Label).SemiBold();
                            }
                        });

                        // QuestPDF fills the grid left to right, so every row must add exactly one
                        // cell per column; a missing key or blank value still adds an empty cell
                        // to keep later rows from shifting.
                        foreach (var row in document.Rows)
                            foreach (var column in columns)
                            {
                                var cell = Align(table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2)
                                    .PaddingVertical(3).PaddingHorizontal(4), column.Align);
                                if (row.TryGetValue(column.Key, out var value) && Has(value))
                                    cell.Text(value);
                            }
                    });
                }

                content.Item().PaddingTop(10).Row(row =>
                {
                    // The left column is added even with no VAT summary, so the totals stay in
                    // their fixed 230-point block at the right.
                    row.RelativeItem().PaddingRight(24).Column(left =>
                    {
                        if (document.VatSummary.Count > 0)
                        {
                            if (Has(document.VatSummaryTitle))
                                left.Item().Text(document.VatSummaryTitle).SemiBold();
                            left.Item().Table(vat =>
                            {
                                vat.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn();
                                    c.RelativeColumn();
                                    c.RelativeColumn();
                                    c.RelativeColumn();
                                });

                                // The header row is optional; the rate stays left-aligned and the
                                // three amount headings are right-aligned to match the values
                                // below.
                                if (document.VatSummaryHeader is { } vatHeader)
                                    foreach (var (text, right) in new[]
                                             {
                                                 (vatHeader.Rate, false), (vatHeader.Net, true), (vatHeader.Vat, true),
                                                 (vatHeader.Gross, true)
                                             })
                                    {
                                        // A cell is added even when the heading is blank, keeping
                                        // four cells per row.
                                        var cell = vat.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten1).Padding(2);
                                        if (Has(text))
                                            (right ? cell.AlignRight() : cell).Text(text).FontColor(Colors.Grey.Darken1);
                                    }

                                foreach (var item in document.VatSummary)
                                {
                                    // Cell skips blank text, but the container has already been
                                    // added, so the four-column grid stays aligned.
                                    Cell(vat.Cell().Padding(2), item.Rate);
                                    Cell(vat.Cell().Padding(2).AlignRight(), item.Net);
                                    Cell(vat.Cell().Padding(2).AlignRight(), item.Vat);
                                    Cell(vat.Cell().Padding(2).AlignRight(), item.Gross);
                                }
                            });
                        }
                    });

                    row.ConstantItem(230).Column(totals =>
                    {
                        // The last total is emphasized with a top border, a size two points larger
                        // and semibold text; with totals Net, VAT, Total at FontSize 9, only Total
                        // prints at 11, and a single total counts as the last one.
                        for (var i = 0; i < document.Totals.Count; i++)
                        {
                            var item = document.Totals[i];
                            var last = i == document.Totals.Count - 1;
                            totals.Item().BorderTop(last ? 1 : 0).BorderColor(Colors.Grey.Darken1).PaddingVertical(2)
                                .Row(line =>
                                {
                                    var size = last ? options.FontSize + 2 : options.FontSize;
                                    var labelCell = line.RelativeItem();
                                    var valueCell = line.RelativeItem().AlignRight();
                                    if (Has(item.Label))
                                    {
                                        var text = labelCell.Text(item.Label).FontSize(size);
                                        if (last)
                                            text.SemiBold();
                                    }

                                    if (Has(item.Value))
                                    {
                                        var text = valueCell.Text(item.Value).FontSize(size);
                                        if (last)
                                            text.SemiBold();
                                    }
                                });
                        }
                    });
                });

                if (Has(document.AmountInWords))
                    content.Item().PaddingTop(6).Text(document.AmountInWords).Italic();

                // The section, heading included, appears only when at least one payment field has
                // a value.
                if (document.Payment.Any(p => Has(p.Value)))
                    content.Item().PaddingTop(8).Column(payment =>
                    {
                        // Texts.Payment defaults to empty, in which case the heading is omitted
                        // but the fields still print.
                        if (Has(texts.Payment))
                            payment.Item().Text(texts.Payment).SemiBold();
                        foreach (var field in document.Payment.Where(p => Has(p.Value)))
                            payment.Item().Text(text =>
                            {
                                if (Has(field.Label))
                                    text.Span(field.Label + ": ").FontColor(Colors.Grey.Darken1);
                                text.Span(field.Value);
                            });
                    });

                if (Has(document.Notes))
                    content.Item().PaddingTop(10).Text(document.Notes);

                // Codes without PNG bytes are skipped; each one shown gets a 90-point square image
                // with its caption and optional link beside it.
                foreach (var code in document.AllCodes.Where(c => c.Png.Length > 0))
                    content.Item().PaddingTop(12).Row(row =>
                    {
                        row.ConstantItem(90).Height(90).Image(code.Png).FitArea();
                        row.RelativeItem().PaddingLeft(10).AlignMiddle().Column(text =>
                        {
                            text.Item().Text(code.Caption).SemiBold();
                            if (Has(code.Link))
                                text.Item().Text(code.Link).FontSize(Math.Max(6, options.FontSize - 2))
                                    .FontColor(Colors.Grey.Darken2);
                        });
                    });

                if (document.Signatures.Count > 0)
                    content.Item().PaddingTop(40).Row(row =>
                    {
                        foreach (var caption in document.Signatures)
                            row.RelativeItem().PaddingHorizontal(12).Column(signature =>
                            {
                                // A 28-point-high box with only a bottom border serves as the line
                                // to sign on, with the caption centred beneath it.
                                signature.Item().BorderBottom(0.5f).BorderColor(Colors.Grey.Darken1).Height(28);
                                signature.Item().AlignCenter().PaddingTop(3)
                                    .Text(caption).FontSize(Math.Max(6, options.FontSize - 1))
                                    .FontColor(Colors.Grey.Darken2);
                            });
                    });

                // Printed once at the end of the content flow, unlike the page footer that
                // follows.
                if (Has(options.FooterNote))
                    content.Item().PaddingTop(16).Text(options.FooterNote).FontColor(Colors.Grey.Darken1);
            });

            // The footer is drawn on every page.
            page.Footer().BorderTop(0.5f).BorderColor(Colors.Grey.Lighten1).PaddingTop(4).Column(footer =>
            {
                var small = Math.Max(6, options.FontSize - 2);
                footer.Item().Row(row =>
                {
                    // Only non-blank company details are joined; with just a name and an email
                    // this gives "Name · email", and with none the left cell stays empty.
                    var left = string.Join(" · ", new[]
                        {
                            company.Name, company.TaxId, company.DefaultBankAccount?.Number, company.Email, company.Phone
                        }
                        .Where(Has));

                    var leftCell = row.RelativeItem();
                    if (Has(left))
                        leftCell.Text(left).FontSize(small).FontColor(Colors.Grey.Darken1);

                    // Builds "Page 1 of 3" from the localized words and QuestPDF's page counters,
                    // right-aligned in a fixed 90-point box.
                    row.ConstantItem(90).AlignRight().Text(text =>
                    {
                        text.DefaultTextStyle(style => style.FontSize(small).FontColor(Colors.Grey.Darken1));
                        text.Span(texts.Page + " ");
                        text.CurrentPageNumber();
                        text.Span(" " + texts.Of + " ");
                        text.TotalPages();
                    });
                });

                if (Has(company.DocumentFooter))
                    footer.Item().PaddingTop(2).Text(company.DocumentFooter).FontSize(small).FontColor(Colors.Grey.Darken1);
            });
        })).GeneratePdf();
    }

    /// <summary>
    /// NotNullWhen tells the compiler the text is non-null after a true result; whitespace-only
    /// text counts as absent, just like null.
    /// </summary>
    private static bool Has([NotNullWhen(true)] string? text) => !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// The container is always supplied by the caller; only the text inside it is skipped when
    /// blank.
    /// </summary>
    private static void Cell(IContainer container, string text)
    {
        if (Has(text))
            container.Text(text);
    }

    /// <summary>
    /// Left and any value not listed both fall through to left alignment.
    /// </summary>
    private static IContainer Align(IContainer container, PrintAlign align) => align switch
    {
        PrintAlign.Center => container.AlignCenter(),
        PrintAlign.Right => container.AlignRight(),
        _ => container.AlignLeft()
    };

    /// <summary>
    /// Nastaví licenci QuestPDF podle nastavení "Printing:QuestPdf:License" — Community | Professional | Enterprise.
    /// Bez platné hodnoty vyhodí DomainException.
    /// </summary>
    internal static void EnsureLicense(IConfiguration configuration)
    {
        // The scope returned by EnterScope is disposed when the method exits, releasing the lock
        // on every path, including the throw.
        using var _ = LicenseLock.EnterScope();

        // Once a license is set, configuration is not read again, so later changes to the setting
        // have no effect in this process.
        if (QuestPDF.Settings.License is not null)
            return;

        // The value is trimmed but matched case-sensitively: " Community " works, "community" or a
        // missing key throws, and because the license then stays null the next call tries again.
        QuestPDF.Settings.License = configuration[LicenseSetting]?.Trim() switch
        {
            "Community" => LicenseType.Community,
            "Professional" => LicenseType.Professional,
            "Enterprise" => LicenseType.Enterprise,
            _ => throw new DomainException("print_license_not_configured", LicenseSetting)
        };
    }

    /// <summary>
    /// Payment is optional and defaults to empty, which makes Render leave out the payment heading.
    /// </summary>
    internal sealed record Texts(string Page, string Of, string Payment = "");
}
