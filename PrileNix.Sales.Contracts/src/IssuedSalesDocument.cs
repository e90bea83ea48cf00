namespace PrileNix.Sales.Contracts;

/// <summary>
/// Issued sales document.
/// </summary>
/// <param name="Id">Issued document identifier.</param>
/// <param name="Number">Document number.</param>
/// <param name="NetTotal">Net total.</param>
/// <param name="GrossTotal">Gross total.</param>
public sealed record IssuedSalesDocument(Guid Id, string Number, decimal NetTotal, decimal GrossTotal);
