/*
 * Reports and applies first-time company setup. GetStatusAsync reads the company profile and
 * counts points of sale. ApplyAsync runs in one unit-of-work call and hands company data and bank
 * accounts with a number to ICompanySetup. It then reads the profile again to count the accounts
 * actually added. On request, it creates a warehouse and a point of sale tied to that warehouse.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Inventory.Contracts;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Pierwsza konfiguracja: dane firmy z kontami bankowymi, a na życzenie magazyn
/// i punkt sprzedaży. Jedno zatwierdzenie unitu wszystko-albo-nic.
/// </summary>
public sealed class FirstSetupService(
    SalesDbContext db, IUnitOfWork unitOfWork, ICompanyProfile profile, ICompanySetup company,
    IWarehouseSetup warehouses, PointOfSaleService points)
{
    public async Task<FirstSetupStatusDto> GetStatusAsync(CancellationToken cancellationToken)
    {
        var current = await profile.GetAsync(cancellationToken);
        // A blank name is reported as null, while the tax id is passed on as stored.
        var name = string.IsNullOrWhiteSpace(current.Name) ? null : current.Name;
        var taxId = current.TaxId;
        var banks = current.BankAccounts.Count;
        var pointsOfSale = await db.PointsOfSale.CountAsync(cancellationToken);
        return new FirstSetupStatusDto(name, taxId, banks, pointsOfSale);
    }

    public Task<FirstSetupResultDto> ApplyAsync(FirstSetupRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            var existing = await profile.GetAsync(ct);
            var before = existing.BankAccounts.Count;
            // Accounts with a blank number are dropped before indexing, so defaultIndex refers to
            // this filtered list.
            var accounts = request.BankAccounts.Where(a => !string.IsNullOrWhiteSpace(a.Number)).ToList();
            // FindIndex gives -1 when no account is flagged, and Math.Max turns that into 0, the
            // first account.
            var defaultIndex = Math.Max(0, accounts.FindIndex(a => a.IsDefault));

            // An account is default if flagged, or if it sits at defaultIndex and the company had
            // no accounts before (&& binds before ||). With three unflagged accounts and none
            // before, the first becomes default; with two existing accounts, none is marked.
            await company.ApplyAsync(new PrileNix.Contracts.Server.CompanySetupData(
                request.Name, request.TaxId,
                new PrileNix.Contracts.Server.CompanyAddress(
                    request.Street, request.PostalCode, request.City, request.Country),
                accounts.Select((a, i) => new PrileNix.Contracts.Server.CompanyBankAccount(
                    a.Name, a.Number, a.BankName, null, a.Currency,
                    i == defaultIndex && before == 0 || a.IsDefault)).ToList()), ct);

            var saved = await profile.GetAsync(ct);
            // Counting from the profile read before and after shows what the setup really stored,
            // not how many accounts were requested.
            var added = saved.BankAccounts.Count - before;

            Guid? pointOfSaleId = null, warehouseId = null;
            if (request.CreatePointOfSale)
            {
                // The warehouse comes first because the point of sale needs its id as both its
                // main and its only warehouse.
                var id = await warehouses.CreateWarehouseAsync(new SaveWarehouseRequest
                {
                    Code = request.WarehouseCode, Name = request.WarehouseName,
                    IsActive = true, UseCompanyAddress = true
                }, ct);
                warehouseId = id;
                id = await points.CreateAsync(new SavePointOfSaleRequest
                {
                    Code = request.PointOfSaleCode, Name = request.PointOfSaleName,
                    WarehouseId = warehouseId.Value, WarehouseIds = [warehouseId.Value],
                    UseCompanyAddress = true, IsActive = true
                }, ct);
                pointOfSaleId = id;
            }
            // Both ids stay null when CreatePointOfSale is false.
            return new FirstSetupResultDto(added, pointOfSaleId, warehouseId);
        }, cancellationToken);
}
