/*
 * Lists the cash desks or bank accounts that documents of a given type can be scoped to, by
 * mapping the type string to a register type and reading the registers of that type.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Finance.Contracts;
using PrileNix.Finance.Server.Domain;
using PrileNix.Finance.Server.Infrastructure;

namespace PrileNix.Finance.Server.Application;

/// <summary>Предметный реестр из <c>IDocumentTypeScopes</c>:
/// тип документа → список касс/банков (Приходный/Расходный кассовый ордер — касса,
/// банковский ордер — счёт).</summary>
internal sealed class RegisterScopes(FinanceDbContext db) : IDocumentTypeScopes
{
    public async Task<IReadOnlyList<DocumentScope>> GetAsync(string documentType,
        CancellationToken cancellationToken = default)
    {
        RegisterType? type = documentType switch
        {
            "finance.cash_in" or "finance.cash_out" => RegisterType.Cash,
            "finance.bank_in" or "finance.bank_out" => RegisterType.Bank,
            _ => null,
        };
        // Unknown document types return an empty list without touching the database.
        if (type is null)
        {
            return [];
        }
        // Results are ordered by code and carry only each register's code and name.
        return await db.Registers.AsNoTracking().Where(r => r.Type == type)
            .OrderBy(r => r.Code).Select(r => new DocumentScope(r.Code, r.Name)).ToListAsync(cancellationToken);
    }
}
