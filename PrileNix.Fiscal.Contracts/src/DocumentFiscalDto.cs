/*
 * Immutable record of a document's fiscal job: nullable job, status, number, error and printer
 * fields, plus a list of printers.
 */
namespace PrileNix.Fiscal.Contracts;

public sealed record DocumentFiscalDto(
	Guid? JobId,
	FiscalJobStatus? Status,
	string? FiscalNumber,
	string? LastError,
	string? PrinterName,
	bool Expected)
{
	public string? PrinterUniqueNumber { get; init; }
	public Guid? PrinterId { get; init; }
	/// <summary>
	/// Defaults to an empty array, so leaving it out gives an empty list, but null can still be set
	/// explicitly.
	/// </summary>
	public IReadOnlyList<FiscalPointPrinterDto>? Printers { get; init; } = Array.Empty<FiscalPointPrinterDto>();
	public bool Uncertain { get; init; }
}
