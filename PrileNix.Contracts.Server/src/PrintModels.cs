namespace PrileNix.Contracts.Server;

/// <summary>
/// Barkod: SVG çıktısı ve okunur altyazısı.
/// </summary>
/// <param name="Svg">Barkodun SVG çıktısı.</param>
/// <param name="Caption">Numarayı gösteren okunur altyazı.</param>
public sealed record PrintBarcode(string Svg, string Caption);

/// <summary>
/// Çıktı dökümanı: başlık, alanlar, taraflar, kolonlu gövde, toplamlar,
/// ödeme, KDV özeti, kodlar ve imza hücreleri.
/// </summary>
public sealed class PrintDocument
{
    public required string Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Watermark { get; set; }
    /// <summary>
    /// Init-only, so it can be set only when the document is created.
    /// </summary>
    public string? Number { get; init; }
    public string? VatSummaryTitle { get; init; }
    public PrintVatRow? VatSummaryHeader { get; init; }
    public string? AmountInWords { get; init; }
    public string? Notes { get; set; }
    /// <summary>
    /// AllCodes yields Code first, then every entry of Codes. A code set here and also added to
    /// Codes is printed twice.
    /// </summary>
    public PrintCode? Code { get; set; }
    /// <summary>Sayfanın başına yerleşen barkod.</summary>
    public PrintBarcode? HeaderCode { get; set; }

    /// <summary>Basılacak kodlar — Code varsa başta, ardından Codes.</summary>
    public IEnumerable<PrintCode> AllCodes =>
        Code is not null
            ? [Code, .. Codes]
            : Codes;
    public bool OtherIssuer { get; set; }
    /// <summary>
    /// These collections are get-only and start empty, so they are never null. Callers add items to
    /// them but cannot replace them.
    /// </summary>
    public List<PrintField> Fields { get; } = [];
    public List<PrintParty> Parties { get; } = [];
    public List<PrintColumn> Columns { get; } = [];
    /// <summary>Gövde satırları — sütun tanımlarına göre hücreler.</summary>
    public List<IReadOnlyDictionary<string, string>> Rows { get; } = [];
    public List<PrintField> Totals { get; } = [];
    public List<PrintField> Payment { get; } = [];
    public List<PrintVatRow> VatSummary { get; } = [];
    public List<PrintCode> Codes { get; } = [];
    public List<PrintImage> HeaderImages { get; } = [];
    public List<string> Signatures { get; } = [];
    public Dictionary<string, string> Extra { get; } = [];
}

/// <summary>
/// Çıktı ayarları — şablonlar yalnızca okur.
/// </summary>
public sealed record PrintOptions(
    bool ShowLogo = true,
    float FontSize = 9,
    string? FooterNote = null,
    IReadOnlyCollection<string>? HiddenColumns = null,
    string? Watermark = null);

/// <summary>
/// Çıktı bağlamı — kültür, şirket bilgisi ve çıktı ayarları. Şablonlar bağlamı
/// parametre geçirerek iletir.
/// </summary>
public sealed record PrintContext(
    System.Globalization.CultureInfo Culture,
    CompanyInfo Company,
    PrintOptions Options)
{
    /// <summary>Dokümanın kendi kültürünü etkin kılan kapsam — şablon tarafında using ile sarılır.</summary>
    public IDisposable UseCulture() => new CultureScope(Culture);

    private sealed class CultureScope : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the caller's
        /// cultures before they are replaced. Dispose puts them back.
        /// </summary>
        private readonly System.Globalization.CultureInfo _culture =
            System.Globalization.CultureInfo.CurrentCulture;
        private readonly System.Globalization.CultureInfo _uiCulture =
            System.Globalization.CultureInfo.CurrentUICulture;

        public CultureScope(System.Globalization.CultureInfo culture)
        {
            // Both the formatting culture and the UI culture are switched, so numbers, dates and
            // resource lookups all follow the document's culture until Dispose.
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = culture;
        }

        /// <summary>
        /// CurrentCulture flows with the async context. Dispose in the same flow that created the
        /// scope, and dispose nested scopes innermost first, or an outer culture may be left
        /// active.
        /// </summary>
        public void Dispose()
        {
            System.Globalization.CultureInfo.CurrentCulture = _culture;
            System.Globalization.CultureInfo.CurrentUICulture = _uiCulture;
        }
    }
}

/// <summary>Döküman model düzeyi hücre: metin + stil (renk/arka plan/kalın/italik).</summary>
public sealed record PrintTableCell(
    string Text,
    string? Color = null,
    string? Background = null,
    bool Bold = false,
    bool Italic = false);

/// <summary>Döküman model düzeyi satır; hücre sırası kolonlarla eşleşir.</summary>
public sealed record PrintTableRow(
    IReadOnlyList<PrintTableCell> Cells,
    string? Heading = null,
    int Level = 0,
    bool Total = false);

/// <summary>
/// Model düzeyi dinamik tablo — kolonlar, satırlar ve başlık alanları.
/// </summary>
public sealed class PrintTable
{
    public required string Title { get; init; }
    public bool Landscape { get; init; }
    public List<PrintField> Fields { get; } = [];
    public List<PrintColumn> Columns { get; } = [];
    /// <summary>
    /// Each row's Cells are matched to Columns by position, so a row needs one cell per column, in
    /// the same order.
    /// </summary>
    public List<PrintTableRow> Rows { get; } = [];
}

/// <summary>
/// Çıktı döküman veri sağlayıcısı — kimlikten <see cref="PrintDocument"/> üretir.
/// </summary>
public interface IPrintDataProvider
{
    Task<PrintDocument> GetAsync(Guid id, PrintContext context, CancellationToken cancellationToken);
    Task<Guid?> FindLatestAsync(CancellationToken cancellationToken);

    /// <summary>Dökümanın müşterisi (paylaşım yetki denetimi için); varsayılan olarak null.</summary>
    Task<Guid?> CustomerOfAsync(Guid id, CancellationToken cancellationToken)
        => Task.FromResult<Guid?>(null);
}

/// <summary>
/// Tasarım varyant çözümü sorgusu — tanım anahtarı, varyant, müşteri ve dil.
/// </summary>
public sealed record PrintVariantQuery(
    string DefinitionKey,
    Guid? VariantId,
    Guid? CustomerId,
    string? Language);
