using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Application;

/// <summary>
///   An invoice's terms - the sale date, the VAT day and the rate of the document.
/// </summary>
public sealed record InvoiceTerms(
	DateOnly? SoldOn,
	DateOnly? VatDay,
	DocumentRate? Rate
)
{
	/// <summary>
	///   No terms.
	/// </summary>
	public static readonly InvoiceTerms None = new(null, null, null);
}
