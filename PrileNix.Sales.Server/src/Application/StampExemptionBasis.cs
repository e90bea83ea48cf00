using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Snapshots a VAT-exempt document's statutory basis from the VAT rate catalogue
/// (<see cref="PrileNix.Sales.Server.Domain.SalesDocument.SetExemptionBasis"/>)
/// when a non-imported document is issued without an explicit one. A document with
/// no exempt line is left as-is; the first non-blank basis among the exempt lines'
/// rates is used, and the document is rejected when none of them has one.
/// </summary>
internal sealed class StampExemptionBasis(SalesDbContext db, IReferenceData dictionaries)
    : IDomainEventHandler<SalesDocumentIssuedEvent>
{
    public async Task HandleAsync(SalesDocumentIssuedEvent issued, CancellationToken cancellationToken)
    {
        // Only a document already tracked by this context is stamped; the database is not queried.
        var document = db.Documents.Local.FirstOrDefault(d => d.Id == issued.DocumentId);
        if (document is null || document.ExemptionBasis is not null || issued.Imported)
        {
            return;
        }
        var rates = await dictionaries.VatRatesByCodeAsync(cancellationToken);
        // Lines whose VAT code is not in the catalogue are skipped, not rejected.
        var exempt = document.Lines
            .Select(l => rates.GetValueOrDefault(l.VatCode))
            .Where(r => r is not null && r.Kind == VatRateKind.Exempt)
            .ToList();
        if (exempt.Count == 0)
        {
            return;
        }
        // Line order decides: if the exempt lines' bases are blank, then "A", then "B", "A" is
        // used. The error names the first exempt line's code.
        var basis = exempt.Select(r => r!.ExemptionBasis).FirstOrDefault(b => !string.IsNullOrWhiteSpace(b))
            ?? throw new DomainException("vat_exemption_basis_required", exempt[0]!.Code);
        document.SetExemptionBasis(basis);
    }
}
