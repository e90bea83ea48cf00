using System;
using System.Collections.Generic;

namespace PrileNix.Finance.Contracts;

/// <summary>A cost document's VAT slice.</summary>
public sealed record CostVatDocument(
    Guid Id,
    string Number,
    string SupplierName,
    string SupplierTaxId,
    string SupplierNumber,
    DateOnly IssueDate,
    DateOnly ReceivedDate,
    DateOnly VatPeriod,
    string KsefNumber,
    CostProofType Proof,
    IReadOnlyList<CostVatLine> Lines);
