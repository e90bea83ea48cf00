namespace PrileNix.Contracts.Server;

/// <summary>One key/value line of a printed record.</summary>
/// <param name="Label">Label shown next to the value.</param>
/// <param name="Value">Already-formatted display text.</param>
public sealed record PrintField(string Label, string Value);

/// <summary>One party (seller/buyer) block.</summary>
/// <param name="Role">Seller/buyer title shown above the block.</param>
/// <param name="Name">First name line of the block.</param>
/// <param name="Lines">Remaining lines of the block.</param>
/// <param name="TaxId">Optional tax identifier.</param>
public sealed record PrintParty(string Role, string Name, IReadOnlyList<string> Lines, string? TaxId = null);

/// <summary>One table column. <paramref name="Width"/> is a relative weight.</summary>
/// <param name="Key">Stable column identifier.</param>
public sealed record PrintColumn(string Key, string Label, PrintAlign Align = PrintAlign.Left, float Width = 1f);

/// <summary>A tax recap line (rate + net + VAT + gross). Cells are already-formatted display text.</summary>
public sealed record PrintVatRow(string Rate, string Net, string Vat, string Gross);

/// <summary>A QR/barcode cell - PNG bytes with a caption and an optional link.</summary>
public sealed record PrintCode(byte[] Png, string Caption, string? Link);

/// <summary>A logo/stamp image - raw PNG bytes or an SVG document string.</summary>
public sealed record PrintImage(byte[]? Png = null, string? Svg = null);
