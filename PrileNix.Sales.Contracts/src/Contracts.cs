/*
 * Immutable records carry sales VAT documents and customer data between components. The positional
 * parameters must be given at construction, while the init-only properties are optional and keep
 * their defaults unless set in an object initializer.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using PrileNix.Contracts;

namespace PrileNix.Sales.Contracts;

public sealed record SalesVatDocument(
	Guid Id,
	string Number,
	SalesDocumentType Type,
	DateOnly IssueDay,
	Guid? CustomerId,
	string CustomerName,
	string CustomerTaxId,
	bool OutsideKsef,
	bool IsArchived,
	string FiscalPrinterNumber,
	IReadOnlyDictionary<string, string> CustomerFields,
	IReadOnlyList<SalesVatLine> Lines)
{
	public bool ToReceipt { get; init; }

	public Guid? OriginalDocumentId { get; init; }

	/// <summary>
	/// Defaults to the constructor's IssueDay, so a document built without setting PeriodDay has
	/// equal period and issue days.
	/// </summary>
	public DateOnly PeriodDay { get; init; } = IssueDay;

	public DateOnly? SoldOn { get; init; }
}

public sealed record CustomerContactInfo(Guid Id, string Name, string Email, string Phone)
{
	public string DocumentsEmail { get; init; }
}

public sealed record CustomerTaxIdMatch(
	Guid Id,
	string Name,
	bool IsActive,
	bool IsCustomer,
	bool RequiresVerification);

public sealed record NewCustomerData(
	string Name,
	string TaxId,
	string Email,
	string Street,
	string PostalCode,
	string City)
{
	public CustomerRoles? Roles { get; init; }

	public string Phone { get; init; }

	public string ContactName { get; init; }
}
