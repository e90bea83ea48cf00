/*
 * Registers the inventory HTTP API: warehouses, stock and reservation views, stock movements,
 * internal documents and stocktakings. Handlers stay thin: they read through InventoryDbContext
 * with no-tracking queries or hand the work to application services such as StockMovementService,
 * InternalDocumentService, StocktakingService and WarehouseRules. Product codes and names come
 * from IProductCatalog in one batch per request, and warehouse codes from a dictionary of all
 * warehouses loaded for that request. Where a permission changes what a service may do rather than
 * blocking the route, the handler turns it into a boolean through IAuthorizationService and passes
 * it in. Every movement response goes through ToDtosAsync, which gathers photos, reason names and
 * correction links in bulk reads before mapping.
 */
using PrileNix.Catalog.Contracts;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Application;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Infrastructure;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;

namespace PrileNix.Inventory.Server.Endpoints;

/// <summary>
/// Holds only route registration plus the shared DTO mapping and permission helpers, so it has no
/// state of its own between requests.
/// </summary>
internal static class InventoryEndpoints
{
    /// <summary>Limit zwracanych dokumentów ruchów na liście.</summary>
    private const int MovementListLimit = 500;

    /// <summary>
    /// Warehouses and movements get their own route groups here, while the stock, internal and
    /// stocktaking mappers create their own groups or root routes themselves.
    /// </summary>
    public static void MapInventoryEndpoints(this IEndpointRouteBuilder endpoints)
    {
        // The warehouse routes get no shared permission; each write route adds
        // inventory.warehouses.manage itself.
        MapWarehouses(endpoints.MapGroup("/warehouses"));
        MapStock(endpoints);
        MapMovements(endpoints.MapGroup("/movements"));
        MapInternal(endpoints);
        MapStocktakings(endpoints);
    }

    private static void MapWarehouses(RouteGroupBuilder warehouses)
    {
        // Builds the warehouse list from four reads: all warehouses by code, the company profile
        // for the address text, the owner list and the set of usable warehouse ids.
        warehouses.MapGet("/", async (InventoryDbContext db, ICompanyProfile company, WarehouseRules rules, CancellationToken ct) =>
        {
            var warehouses = await db.Warehouses.AsNoTracking().OrderBy(w => w.Code).ToListAsync(ct);
            var info = await company.GetAsync(ct);
            var owners = await rules.OwnersAsync(ct);
            // A null owner list means ownership is not in force, so Blocked stays false; a null
            // usable set means no restriction, so CanUse then depends only on IsActive.
            var usable = await rules.UsableAsync(ct);
            return warehouses.Select(w =>
            {
                // If a warehouse id appears under several owners, the first owner in the returned
                // order wins.
                var owner = owners?.FirstOrDefault(o => o.WarehouseIds.Contains(w.Id));
                // The address text joins the lines of EffectiveAddress, built with the company
                // info, using ", ", for example "Main St 1, 00-001 City".
                return new WarehouseDto(w.Id, w.Code, w.Name, w.IsActive, w.UseCompanyAddress,
                        w.Street, w.PostalCode, w.City, w.Country,
                        string.Join(", ", w.EffectiveAddress(info).Lines()))
                    {
                        // For example, with owners loaded, a warehouse under an inactive owner or
                        // with no owner gets Blocked = true and OwnerId stays null in the second
                        // case.
                        OwnerId = owner?.Id,
                        OwnerName = owner?.Name,
                        // Nieaktywny właściciel i magazyn bez właściciela blokują operacje
                        // — ostrzeżenie od razu w module Magazynów.
                        Blocked = owners != null && owner is not { IsActive: true },
                        CanUse = w.IsActive && (usable == null || usable.Contains(w.Id))
                    };
            }).ToList();
        });

        // Aktywni właściciele magazynów do wyboru (Kod – Nazwa).
        warehouses.MapGet("/owners", async (WarehouseRules rules, CancellationToken ct) =>
        {
            // The first DTO argument tells the client whether owners are in use at all, and it is
            // true even for an empty list. The option list keeps only active owners.
            var all = await rules.OwnersAsync(ct);
            return new WarehouseOwnersDto(
                all != null,
                (all ?? []).Where(o => o.IsActive)
                    .Select(o => new WarehouseOwnerOption(o.Id, o.Code + " – " + o.Name))
                    .ToList());
        }).RequirePermission("inventory.warehouses.manage");

        // Opcje do Formularzy: magazyny jako lista do combo (Kod – Nazwa).
        warehouses.MapGet("/options", async (InventoryDbContext db, CancellationToken ct) =>
            (await db.Warehouses.AsNoTracking()
                    .OrderBy(w => w.Code)
                    .Select(w => new { w.Id, w.Code, w.Name })
                    .ToListAsync(ct))
                .Select(w => new FormOptionDto(w.Id.ToString(), null, new Dictionary<string, string>
                {
                    ["en"] = w.Code + " – " + w.Name
                }))
                .ToList());

        warehouses.MapPost("/", async (SaveWarehouseRequest request, IWarehouseSetup warehouses,
            WarehouseRules rules, CancellationToken ct) =>
        {
            // The warehouse is created first, because owner assignment needs the new id; an owner
            // is assigned only when OwnerId is sent.
            var id = await warehouses.CreateWarehouseAsync(request, ct);
            if (request.OwnerId is { } ownerId)
                await rules.AssignAsync(id, ownerId, ct);
            return TypedResults.Ok(new CreatedResponse(id));
        })
            .WithValidation<SaveWarehouseRequest>()
            .RequirePermission("inventory.warehouses.manage");

        // Edits the tracked entity returned by FindAsync; an unknown id ends in NotFoundException
        // before any change is made.
        warehouses.MapPut("/{id:guid}", async (Guid id, SaveWarehouseRequest request, InventoryDbContext db,
            WarehouseRules rules, WarehouseSetup setup, CancellationToken ct) =>
        {
            var warehouse = await db.Warehouses.FindAsync([id], ct)
                ?? throw new NotFoundException("Warehouse", id);
            // The code change goes through WarehouseSetup rather than Update, so the setup service
            // handles it separately from the name and active flag.
            await setup.ChangeCodeAsync(warehouse, request.Code, ct);
            warehouse.Update(request.Name, request.IsActive);
            warehouse.SetAddress(request.UseCompanyAddress, request.Street, request.PostalCode, request.City, request.Country);
            // A null OwnerId leaves the current owner assignment as it is; this handler never
            // removes an assignment.
            if (request.OwnerId is { } ownerId)
                await rules.AssignAsync(id, ownerId, ct);
            return TypedResults.NoContent();
        })
            .WithValidation<SaveWarehouseRequest>()
            .RequirePermission("inventory.warehouses.manage");
    }

    private static void MapStock(IEndpointRouteBuilder endpoints)
    {
        // Without warehouseId, every stock level is returned; with it, only that warehouse's rows.
        endpoints.MapGet("/stock", async (Guid? warehouseId, InventoryDbContext db, IProductCatalog catalog, CancellationToken ct) =>
        {
            var levels = await db.StockLevels.AsNoTracking()
                .Where(l => warehouseId == null || l.WarehouseId == warehouseId)
                .ToListAsync(ct);
            // Warehouse codes come from this dictionary by indexer, so every level's WarehouseId
            // must exist in Warehouses or the lookup throws KeyNotFoundException.
            var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, ct);
            // One catalog call for all listed product ids. Products it does not return show "?" as
            // code and name and an empty unit.
            var products = await catalog.GetAsync(levels.Select(l => l.ProductId), ct);
            // Sorting happens in memory after mapping, by warehouse code and then product code, so
            // rows for unknown products sort under "?".
            return levels.Select(l =>
            {
                products.TryGetValue(l.ProductId, out var p);
                return new StockLevelDto(l.WarehouseId, warehouses[l.WarehouseId].Code,
                    l.ProductId, p?.Code ?? "?", p?.Name ?? "?", p?.UnitCode ?? "", l.OnHand, l.Reserved, l.Available);
            })
            .OrderBy(l => l.WarehouseCode).ThenBy(l => l.ProductCode)
            .ToList();
        })
            .RequirePermission("inventory.stock.view");

        // Aktywne rezerwacje — przegląd „kto co blokuje” dostępność.
        endpoints.MapGet("/reservations", async (InventoryDbContext db, IProductCatalog catalog, CancellationToken ct) =>
        {
            // Only Active reservations are listed, oldest first, across all warehouses, with their
            // remaining OpenQuantity.
            var reservations = await db.StockReservations.AsNoTracking()
                .Where(r => r.Status == ReservationStatus.Active)
                .OrderBy(r => r.CreatedAt)
                .ToListAsync(ct);

            var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, ct);
            var products = await catalog.GetAsync(reservations.Select(r => r.ProductId), ct);

            // Missing products show "?" here too, while a missing warehouse makes the indexer
            // throw.
            return reservations.Select(r =>
            {
                products.TryGetValue(r.ProductId, out var p);
                return new ReservationDto(r.Id, r.WarehouseId, warehouses[r.WarehouseId].Code,
                    r.ProductId, p?.Code ?? "?", p?.Name ?? "?", r.OpenQuantity,
                    r.ReferenceType, r.ReferenceId, r.CreatedAt, r.ReferenceNumber, r.ExpiresAt);
            }).ToList();
        })
            .RequirePermission("inventory.stock.view");
    }

    private static void MapMovements(RouteGroupBuilder movements)
    {
        movements.MapGet("/", async (Guid? warehouseId, InventoryDbContext db, IProductCatalog catalog, CancellationToken ct) =>
            {
                // The filter matches either side, so a transfer between two warehouses appears in
                // the list of each. Lines are included because the DTO mapping needs them.
                var movements = await db.StockMovements.AsNoTracking()
                    .Include(m => m.Lines)
                    .Where(m => warehouseId == null || m.SourceWarehouseId == warehouseId
                                                      || m.TargetWarehouseId == warehouseId)
                    .OrderByDescending(m => m.CreatedAt)
                    .Take(MovementListLimit)
                    .ToListAsync(ct);
                return await ToDtosAsync(movements, db, catalog, ct);
            })
            .RequirePermission("inventory.movements.view");
        movements.MapGet("/{id:guid}", async (Guid id, InventoryDbContext db, IProductCatalog catalog, CancellationToken ct) =>
            {
                // Loads one document with its lines and reuses the batch mapper on a one-element
                // list; it returns exactly one DTO, so index 0 is always present.
                var movement = await db.StockMovements.AsNoTracking().Include(m => m.Lines)
                    .SingleOrDefaultAsync(m => m.Id == id, ct)
                    ?? throw new NotFoundException("StockMovement", id);
                return (await ToDtosAsync([movement], db, catalog, ct))[0];
            })
            .RequirePermission("inventory.movements.view");
        // Creates a movement document and returns its id; whether it is posted at once follows
        // request.Post.
        movements.MapPost("/", async (CreateStockMovementRequest request, StockMovementService service,
            WarehouseRules rules, CancellationToken ct) =>
        {
            // Własny magazyn musi być w zakresie użytkownika (docelowy przy przyjęciu, źródłowy przy rozchodzie).
            if ((request.Type == StockMovementType.Receipt ? request.TargetWarehouseId : request.SourceWarehouseId) is { } own)
                await rules.EnsureUserAsync(own, ct);

            // Only relevant warehouse ids are passed on: a receipt drops any source id, an issue
            // drops any target id, and other types keep both.
            var id = (await service.CreateAsync(request.Type,
                    request.Type != StockMovementType.Receipt ? request.SourceWarehouseId : null,
                    request.Type != StockMovementType.Issue ? request.TargetWarehouseId : null,
                    request.Lines.Select(l => new StockQuantity(l.ProductId, l.Quantity)).ToList(),
                    request.Post, request.Note, prices:
                        request.Type == StockMovementType.Receipt
                            ? request.Lines.Where(l => l.UnitPrice != null)
                                .GroupBy(l => l.ProductId)
                                .ToDictionary(g => g.Key, g => g.First().UnitPrice!.Value)
                            : null,
                    cancellationToken: ct)).Id;
            return TypedResults.Ok(new CreatedResponse(id));
        }).WithValidation<CreateStockMovementRequest>().RequirePermission("inventory.movements.post");

        // Posts a document that already exists, such as one created with Post set to false; the
        // service makes the state change.
        movements.MapPost("/{id:guid}/post", async (Guid id, StockMovementService service, CancellationToken ct) =>
        {
            await service.PostAsync(id, ct);
            return TypedResults.NoContent();
        }).RequirePermission("inventory.movements.post");

        movements.MapPut("/{id:guid}", async (Guid id, UpdateStockMovementRequest request, StockMovementService service,
                ClaimsPrincipal user, IAuthorizationService authorization, CancellationToken ct) =>
        {
            // The edit-posted right is resolved per request and passed as a flag; the service
            // decides what the flag allows.
            var changePosted = await CanChangePostedAsync(authorization, user);
            await service.UpdateAsync(id, request, changePosted, ct);
            return TypedResults.NoContent();
        }).WithValidation<UpdateStockMovementRequest>().RequirePermission("inventory.movements.edit");

        movements.MapDelete("/{id:guid}", async (Guid id, StockMovementService service, ClaimsPrincipal user,
                IAuthorizationService authorization, CancellationToken ct) =>
        {
            // Delete gets the same flag as update, so the same right covers both changes to posted
            // documents.
            var changePosted = await CanChangePostedAsync(authorization, user);
            await service.DeleteAsync(id, changePosted, ct);
            return TypedResults.NoContent();
        }).RequirePermission("inventory.movements.edit");

        // History is keyed by the "inventory.movement" document type together with the movement
        // id.
        movements.MapGet("/{id:guid}/history", async (Guid id, IDocumentHistory history, CancellationToken ct)
            => await history.ListAsync("inventory.movement", id, ct))
            .RequirePermission("inventory.movements.view");
    }

    // Inwentaryzacje — odczyt, zakładanie, liczenie, import, zatwierdzenie i anulowanie.
    private static void MapStocktakings(IEndpointRouteBuilder endpoints)
    {
        // Reads share the stock view right, while writes are mapped on two further groups with the
        // same prefix, so each route carries only the permission of the group it is mapped on.
        var group = endpoints.MapGroup("/stocktakings");
        group.MapGet("/", async (Guid? warehouseId, StocktakingStatus? status, StocktakingService service, CancellationToken ct)
                => await service.ListAsync(warehouseId, status, ct))
            .RequirePermission("inventory.stock.view");

        group.MapGet("/{id:guid}", async (Guid id, StocktakingService service, CancellationToken ct)
                => await service.GetAsync(id, ct))
            .RequirePermission("inventory.stock.view");

        // Everything mapped on this group requires inventory.stocktaking.manage instead of the
        // view right.
        var manage = endpoints.MapGroup("/stocktakings").RequirePermission("inventory.stocktaking.manage");

        manage.MapPost("/", async (OpenStocktakingRequest request, StocktakingService service, CancellationToken ct) =>
            {
                var stocktaking = await service.OpenAsync(request, ct);
                return TypedResults.Ok(new CreatedResponse(stocktaking.Id));
            })
            .WithValidation<OpenStocktakingRequest>();

        // Returns the service's count result directly instead of an empty response.
        manage.MapPost("/{id:guid}/count", async (Guid id, CountRequest request,
                StocktakingService service, CancellationToken ct)
            => await service.CountAsync(id, request, ct));

        // Import liczenia z kolektora jako tekst CSV (pole Content).
        manage.MapPost("/{id:guid}/import", async (Guid id, ImportCountsRequest request,
            StocktakingService service, CancellationToken ct) =>
            await service.ImportAsync(id, request.Content, ct));

        // Zaznaczenie stanu Counted (bez wartości — zaznaczenie).
        manage.MapPost("/{id:guid}/counted", async (Guid id, bool? value, StocktakingService service,
                CancellationToken ct) =>
            {
                // The value query parameter is optional: leaving it out marks the stocktaking as
                // counted, and false clears the mark.
                await service.MarkCountedAsync(id, value ?? true, ct);
                return TypedResults.NoContent();
            });

        // Approving and cancelling need a separate approve right, apart from managing the counts.
        var approve = endpoints.MapGroup("/stocktakings").RequirePermission("inventory.stocktaking.approve");
        approve.MapPost("/{id:guid}/approve", async (Guid id, ApproveStocktakingRequest request,
            StocktakingService service, CancellationToken ct) =>
        {
            // UncountedAsZero is passed to the service, which decides how uncounted items are
            // treated on approval.
            await service.ApproveAsync(id, request.UncountedAsZero, ct);
            return TypedResults.NoContent();
        });
        approve.MapPost("/{id:guid}/cancel", async (Guid id, StocktakingService service, CancellationToken ct) =>
        {
            await service.CancelAsync(id, ct);
            return TypedResults.NoContent();
        });
    }

    // Dokumenty wewnętrzne (Operacje) — z powodem, MPK, pracownikiem, zleceniem, protokołem i zdjęciami.
    private static void MapInternal(IEndpointRouteBuilder endpoints)
    {
        // Reads need only the movement view right; writes use the manage group below, which
        // carries inventory.internal.manage instead.
        var group = endpoints.MapGroup("/internal").RequirePermission("inventory.movements.view");
        // Every filter is optional and goes to the service together with the business calendar;
        // the documents it returns are mapped through ToDtosAsync.
        group.MapGet("/", async (StockMovementType? type, Guid? warehouseId, string? reason, Guid? costCenterId,
                Guid? employeeId, DateOnly? from, DateOnly? to, InternalDocumentService service, InventoryDbContext db,
                IProductCatalog catalog, IBusinessCalendar calendar, CancellationToken ct) =>
            await ToDtosAsync(await service.ListAsync(type, warehouseId, reason, costCenterId, employeeId, from, to, calendar, ct),
                db, catalog, ct));
        // Same lookup and mapping as the single movement route, here under the internal view
        // right.
        group.MapGet("/{id:guid}", async (Guid id, InventoryDbContext db, IProductCatalog catalog,
                CancellationToken ct) =>
            {
                var movement = await db.StockMovements.AsNoTracking().Include(m => m.Lines)
                    .SingleOrDefaultAsync(m => m.Id == id, ct)
                    ?? throw new NotFoundException("StockMovement", id);
                return (await ToDtosAsync([movement], db, catalog, ct))[0];
            });
        // Ostatnie ceny zakupu dla listy produktów (identyfikatory po przecinku).
        group.MapGet("/last-prices", async (string ids, InternalDocumentService service, CancellationToken ct) =>
            await service.LastPurchasePricesAsync(
                ids.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToList(), ct));

        // Returns the reason list from the service.
        group.MapGet("/reasons", async (InternalDocumentService service, CancellationToken ct)
            => await service.ReasonsAsync(ct));
        // Returns the option lists that the service assembles for internal documents.
        group.MapGet("/options", async (InternalDocumentService service, CancellationToken ct)
            => await service.OptionsAsync(ct));
        // Podsumowanie dokumentów wewnętrznych za okres (patrz InternalDocumentService.SummaryAsync).
        group.MapGet("/summary", async (DateOnly from, DateOnly to, Guid? warehouseId, bool? all,
                InternalDocumentService service, IBusinessCalendar calendar, CancellationToken ct)
            => await service.SummaryAsync(from, to, warehouseId, all ?? false, calendar, ct));

        // Write routes for internal documents; the write-off right is not needed for the route but
        // is passed to each service call as a flag.
        var manage = endpoints.MapGroup("/internal").RequirePermission("inventory.internal.manage");
        // Creates the document with the write-off flag and returns only the new id.
        manage.MapPost("/", async (SaveInternalDocumentRequest request, InternalDocumentService service,
                ClaimsPrincipal user, IAuthorizationService authorization, CancellationToken ct) =>
            TypedResults.Ok(new CreatedResponse(
                (await service.CreateAsync(request,
                        await CanAsync(authorization, user, "inventory.write-off"), ct)).Id)))
            .WithValidation<SaveInternalDocumentRequest>();
        manage.MapPut("/{id:guid}", async (Guid id, SaveInternalDocumentRequest request, InternalDocumentService service,
                ClaimsPrincipal user, IAuthorizationService authorization, CancellationToken ct) =>
        {
            // The write-off check runs before the edit-posted check, and both results go to the
            // service as separate flags.
            await service.UpdateAsync(id, request,
                await CanAsync(authorization, user, "inventory.write-off"),
                await CanChangePostedAsync(authorization, user), ct);
            return TypedResults.NoContent();
        }).WithValidation<SaveInternalDocumentRequest>();
        manage.MapPost("/{id:guid}/post", async (Guid id, InternalDocumentService service, ClaimsPrincipal user,
                IAuthorizationService authorization, CancellationToken ct) =>
        {
            // Posting also receives the write-off flag, so the service can apply it at posting
            // time as well.
            await service.PostAsync(id, await CanAsync(authorization, user, "inventory.write-off"), ct);
            return TypedResults.NoContent();
        });
        manage.MapDelete("/{id:guid}", async (Guid id, InternalDocumentService service, ClaimsPrincipal user,
                IAuthorizationService authorization, CancellationToken ct) =>
        {
            // Delete passes both flags, in the same order as update.
            await service.DeleteAsync(id, await CanAsync(authorization, user, "inventory.write-off"),
                await CanChangePostedAsync(authorization, user), ct);
            return TypedResults.NoContent();
        });
        // The image arrives as a data URL string; the service result is returned as it stands.
        manage.MapPost("/{id:guid}/photos", async (Guid id, UploadImageRequest request, InternalDocumentService service,
                    ClaimsPrincipal user, IAuthorizationService authorization, CancellationToken ct) =>
                await service.AddPhotoAsync(id, request.DataUrl,
                    await CanAsync(authorization, user, "inventory.write-off"), ct));
        // Removes one photo of the given document and gets the same write-off flag as the other
        // write calls.
        manage.MapDelete("/{id:guid}/photos/{photoId:guid}", async (Guid id, Guid photoId, InternalDocumentService service,
                ClaimsPrincipal user, IAuthorizationService authorization, CancellationToken ct) =>
        {
            await service.RemovePhotoAsync(id, photoId, await CanAsync(authorization, user, "inventory.write-off"), ct);
            return TypedResults.NoContent();
        });
        // Reasons are saved by one PUT on the collection route, with no id in the path.
        manage.MapPut("/reasons", async (SaveMovementReasonRequest request, InternalDocumentService service, CancellationToken ct) =>
        {
            await service.SaveReasonAsync(request, ct);
            return TypedResults.NoContent();
        }).WithValidation<SaveMovementReasonRequest>();
        // The reason code comes from the route segment as plain text.
        manage.MapDelete("/reasons/{code}", async (string code, InternalDocumentService service, CancellationToken ct) =>
        {
            await service.DeleteReasonAsync(code, ct);
            return TypedResults.NoContent();
        });
    }

    /// <summary>
    /// Builds the policy name by prefixing "Permission:" to the permission, for example
    /// "Permission:inventory.write-off", and returns only whether authorization succeeded, with no
    /// resource.
    /// </summary>
    private static async Task<bool> CanAsync(IAuthorizationService authorization, ClaimsPrincipal user, string permission)
        => (await authorization.AuthorizeAsync(user, "Permission:" + permission)).Succeeded;

    /// <summary>
    /// Maps a batch of movements using a few bulk reads instead of queries per document; each
    /// movement must have its lines loaded, or the DTO shows none.
    /// </summary>
    private static async Task<List<StockMovementDto>> ToDtosAsync(List<StockMovement> movements,
        InventoryDbContext db, IProductCatalog catalog, CancellationToken ct)
    {
        // All warehouses are loaded, even for one document, so source and target codes can be
        // found by indexer.
        var warehouses = await db.Warehouses.AsNoTracking().ToDictionaryAsync(w => w.Id, ct);
        // One catalog call covers the product ids of every line in the batch.
        var products = await catalog.GetAsync(movements.SelectMany(m => m.Lines).Select(l => l.ProductId), ct);

        // Zdjęcia i słownik powodów czytane tylko, gdy w partii są dokumenty wewnętrzne.
        var internalIds = movements.Where(m => m.IsInternal).Select(m => m.Id).ToList();
        // Wszystkie zdjęcia partii jednym odczytem, zgrupowane po dokumencie.
        var ids = movements.Select(m => (Guid?)m.Id).ToList();
        // Photos are read only if the batch has internal documents. Ordering by CreatedAt keeps
        // each document's photos in creation order after grouping.
        var photos = internalIds.Count == 0 ? [] : await db.MovementPhotos.AsNoTracking()
            .Where(p => internalIds.Contains(p.MovementId)).OrderBy(p => p.CreatedAt).ToListAsync(ct);
        // The lookup gives an empty sequence for an absent key, so a document without photos gets
        // an empty photo list.
        var photosByMovement = photos.ToLookup(p => p.MovementId);
        // The whole reason dictionary is loaded only for batches with internal documents;
        // otherwise an empty dictionary is used and never read.
        var reasons = internalIds.Count == 0 ? new Dictionary<string, string>() : await db.MovementReasons.AsNoTracking()
            .ToDictionaryAsync(r => r.Code, r => r.Name, ct);
        // Dokumenty partii, do których istnieją korekty — jednym odczytem.
        var corrected = (await db.StockMovements.AsNoTracking()
            .Where(c => ids.Contains(c.CorrectedMovementId)).Select(c => c.CorrectedMovementId!.Value).ToListAsync(ct)).ToHashSet();

        // A document counts as corrected when another movement's CorrectedMovementId points to it;
        // those ids are gathered in one query into a hash set for HasCorrections. Absent
        // warehouses give null codes.
        return movements.Select(m => new StockMovementDto(m.Id, m.Number, m.Type, m.Status,
            m.SourceWarehouseId, m.SourceWarehouseId is { } s ? warehouses[s].Code : null,
            m.TargetWarehouseId, m.TargetWarehouseId is { } t ? warehouses[t].Code : null,
            m.CreatedAt, m.PostedAt, m.Note,
            m.Lines.Select(l =>
            {
                // Products missing from the catalog show "?" as their code and name.
                products.TryGetValue(l.ProductId, out var p);
                return new StockMovementLineDto(l.ProductId, p?.Code ?? "?", p?.Name ?? "?", l.Quantity)
                    { No = l.No, UnitPrice = l.UnitPrice, ValueChange = l.ValueChange, Incoming = l.Incoming };
            }).ToList())
        {
            // Internal details exist only for internal documents. The reason name is null when no
            // code is set or the code is not in the dictionary, and the value comes from
            // InternalDocumentService.Value.
            Internal = m.IsInternal ? new InternalDocumentDetailsDto(m.ReasonCode,
                m.ReasonCode is { } c && reasons.TryGetValue(c, out var name) ? name : null,
                m.CostCenterId, m.CostCenterName, m.EmployeeId, m.EmployeeName,
                m.OrderId, m.OrderNumber, m.ProtocolDescription, m.ProtocolPersons,
                photosByMovement[m.Id].Select(p => new MovementPhotoDto(p.Id, p.Large, p.Medium, p.Small)).ToList(),
                InternalDocumentService.Value(m)) : null,
            CorrectedMovementId = m.CorrectedMovementId,
            CorrectedNumber = m.CorrectedNumber,
            IsManual = m.IsManual,
            HasCorrections = corrected.Contains(m.Id)
        }).ToList();
    }

    // Zmiana zatwierdzonych dokumentów — poza zwykłym Post/Edit, z osobnym prawem inventory.movements.edit-posted.
    private static async Task<bool> CanChangePostedAsync(IAuthorizationService authorization, ClaimsPrincipal user)
        => (await authorization.AuthorizeAsync(user, "Permission:inventory.movements.edit-posted")).Succeeded;
}
