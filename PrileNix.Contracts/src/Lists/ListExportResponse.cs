/*
 * Immutable export result pairing the row count with the exported file and its operation.
 */
using PrileNix.Contracts.Operations;

namespace PrileNix.Contracts.Lists;

public sealed record ListExportResponse(
	long Rows,
	ListExportFileDto File,
	OperationDto Operation);
