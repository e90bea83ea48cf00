/*
 * Immutable record describing one exported list file, including its format, row count, size and
 * expiry time.
 */
namespace PrileNix.Contracts.Lists;

public sealed record ListExportFileDto(
	Guid Id,
	string ListKey,
	string Title,
	ListExportFormat Format,
	string FileName,
	long Rows,
	long Size,
	DateTimeOffset CreatedAt,
	DateTimeOffset ExpiresAt);
