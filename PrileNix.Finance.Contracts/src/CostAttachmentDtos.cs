using System;

namespace PrileNix.Finance.Contracts;

/// <summary>Uploading a cost attachment given as a file name and a data URL.</summary>
public sealed record UploadCostAttachmentRequest(string FileName, string DataUrl);

/// <summary>List row of a cost document, with its supplier and totals.</summary>
public sealed record CostDocumentSummary(
    Guid Id,
    string Number,
    Guid? SupplierId,
    string SupplierName,
    string SupplierNumber,
    DateOnly IssueDate,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    string KsefNumber,
    string Source,
    string SourceNumber);
