/*
 * Looks up KSeF numbers for documents whose submissions were accepted, giving one number per
 * document id.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

/// <summary>Provides Sales with the KSeF numbers of accepted submissions.</summary>
internal sealed class KsefSalesNumbers(KsefDbContext db) : ISalesKsefNumbers
{
   public async Task<IReadOnlyDictionary<Guid, string>> AcceptedAsync(
      IReadOnlyCollection<Guid> documentIds, CancellationToken cancellationToken = default)
   {
      // Duplicate ids are removed before the list goes into the query.
      var ids = documentIds.Distinct().ToList();
      var rows = await db.Submissions.AsNoTracking()
         .Where(s => ids.Contains(s.DocumentId)
            && s.Status == KsefSubmissionStatus.Accepted
            && s.KsefNumber != null)
         .Select(s => new { s.DocumentId, s.KsefNumber })
         .ToListAsync(cancellationToken);
      // A document with several accepted submissions keeps the first row returned, as the query
      // sets no order; ids without an accepted number are left out.
      return rows.GroupBy(r => r.DocumentId)
         .ToDictionary(g => g.Key, g => g.First().KsefNumber!);
   }
}
