namespace PrileNix.Ksef.Server.Infrastructure;

/// <summary>Work item handed to the KSeF worker. Carries the invoice XML as of export time.</summary>
public sealed record KsefOutgoing(Guid Id, string Xml, bool Offline = false);

/// <summary>Envelope the sales module waits for.</summary>
public sealed record KsefSendOutcome(
    Guid Id, bool Accepted, bool Rejected, string? KsefNumber,
    string? SessionReference, string? InvoiceReference, string? Message, DateTimeOffset? AcceptedAt = null);

/// <summary>A purchase invoice fetched from KSeF for host-side slot allocation.</summary>
public sealed record KsefIncoming(
    string KsefNumber, string InvoiceNumber, string SellerNip, string SellerName,
    DateOnly IssueDate, decimal Net, decimal Vat, decimal Gross, string Currency);

/// <summary>A SALE fetched from KSeF (Subject1 issued ∪ Subject3 buyer receipts).</summary>
public sealed record KsefIncomingSale(
    string KsefNumber, string InvoiceNumber, string BuyerId, string BuyerName,
    DateOnly IssueDate, decimal Net, decimal Vat, decimal Gross, string Currency,
    string Kind);
