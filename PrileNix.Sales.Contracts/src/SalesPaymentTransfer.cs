/*
 * Records that group sales documents and order payments, each with its remaining amount, into one
 * transfer payload.
 */
namespace PrileNix.Sales.Contracts;

/// <summary>
/// CustomerId and PointOfSaleId are nullable, so a document can lack either.
/// </summary>
public sealed record SalesPaymentTransferDocument(
    Guid DocumentId,
    string Number,
    Guid? CustomerId,
    string CustomerName,
    string CustomerTaxId,
    DateOnly IssueDate,
    DateOnly? DueDate,
    string PaymentMethod,
    Guid? PointOfSaleId,
    decimal Remaining);

/// <summary>
/// Unlike a document, an order payment's CustomerId is not nullable.
/// </summary>
public sealed record SalesPaymentTransferOrderPayment(
    Guid PaymentId,
    Guid OrderId,
    string OrderNumber,
    Guid CustomerId,
    string CustomerName,
    string CustomerTaxId,
    DateOnly Date,
    decimal Remaining,
    string Note,
    bool InvoiceRequested,
    Guid? AdvanceInvoiceId,
    string AdvanceInvoiceNumber);

/// <summary>
/// Documents and order payments are kept in separate read-only lists.
/// </summary>
public sealed record SalesPaymentTransfer(
    IReadOnlyList<SalesPaymentTransferDocument> Documents,
    IReadOnlyList<SalesPaymentTransferOrderPayment> OrderPayments);
