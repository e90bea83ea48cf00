/*
 * Plugs the inventory module into the host: ConfigureServices registers the module's database
 * context, stock and warehouse services, document types with per-warehouse numbering, automation
 * sources, post-commit event handlers, settings, an agent tool, a scheduled job, query entities,
 * lists, print definitions and dashboard items, and MapEndpoints adds the module's HTTP routes.
 * Registrations go through extension methods on the service collection, so nearly all of this
 * method declares metadata. Actual work happens later, when the host resolves these services.
 */
using FluentValidation;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;
using PrileNix.Contracts.Settings;
using PrileNix.Catalog.Contracts;
using PrileNix.Inventory.Contracts;
using PrileNix.Inventory.Server.Application;
using PrileNix.Inventory.Server.Domain;
using PrileNix.Inventory.Server.Endpoints;
using PrileNix.Inventory.Server.Infrastructure;
using PrileNix.Inventory.Server.Printing;

namespace PrileNix.Inventory.Server;

public sealed class InventoryPlugin : IServerPlugin
{
    public void ConfigureServices(PluginServiceContext context)
    {
        var services = context.Services;
        services.AddPluginDbContext<InventoryDbContext>();
        services.AddScoped<StockMovementService>();
        services.AddScoped<INumberingScopeSource, WarehouseNumbering>();
        // Registers warehouse-scoped numbering for eleven document type keys: the ten registered
        // with AddDocumentType further down plus stocktaking. A type added there but not here
        // would not get this numbering registration.
        foreach (var type in new[]
                 {
                     "inventory.receipt", "inventory.issue",
                     "inventory.transfer",
                     "inventory.receipt-correction", "inventory.issue-correction",
                     "inventory.internal-receipt", "inventory.internal-issue",
                     "inventory.write-off", "inventory.repack",
                     "inventory.opening-balance", "inventory.stocktaking"
                 })
            services.AddDocumentTypeNumbering(type, NumberingScope.Warehouse);

        services.AddScoped<WarehouseRules>();
        // The interface is resolved from the concrete registration, so code asking for
        // IWarehouseRules and code asking for WarehouseRules share one instance per scope.
        // Registering the interface with its own implementation type would create a second,
        // separate instance.
        services.AddScoped<IWarehouseRules>(sp => sp.GetRequiredService<WarehouseRules>());
        services.AddScoped<InternalDocumentService>();
        services.AddScoped<IInternalStockDocuments, InternalStockDocumentsService>();
        // InternalDocumentAutomation reacts to each posted stock movement through the post-commit
        // handler pipeline. It is tied to the event type, not to any particular document type.
        services.AddPostCommitEventHandler<StockMovementPostedEvent, InternalDocumentAutomation>();
        services.AddScoped<StocktakingService>();
        services.AddPostCommitEventHandler<StocktakingApprovedEvent, StocktakingApprovedHandler>();
        // The string array lists the field names this automation source exposes: subject, number,
        // differences and value.
        services.AddAutomationSource("inventory.stocktaking.approved", "Automation.inventory.stocktaking.approved",
            ["subject", "number", "differences", "value"]);
        services.AddDocumentType("inventory.stocktaking", "Document.Stocktaking",
            DocumentKind.Physical, "INW", null, default, false, true);
        services.AddPrintDefinition<StocktakingPrintProvider>("inventory.stocktaking",
            "Print.Stocktaking", "inventory.stock.view");
        services.AddAutomationSource("inventory.internal.posted", "Automation.inventory.internal.posted",
            ["subject", "type", "number", "reason", "warehouse", "value", "employee"]);

        services.AddScoped<StockReservationService>();
        // Same shared-instance pattern as the warehouse rules: the interface and the concrete
        // reservation service resolve to one object per scope.
        services.AddScoped<IStockReservationService>(sp => sp.GetRequiredService<StockReservationService>());
        services.AddScoped<IStockQuery, StockQuery>();

        services.AddScoped<WarehouseSetup>();
        services.AddScoped<IWarehouseSetup>(sp => sp.GetRequiredService<WarehouseSetup>());

        services.AddScoped<IStockCorrections, StockCorrections>();

        // Creates the "inventory" settings group, guarded by the warehouse-management permission.
        // Its one boolean field, issue.below_zero, takes its default as the text "false", not as a
        // bool.
        services.AddPluginSettings("inventory", "Inventory.Settings", "inventory.warehouses.manage")
            .Field("issue.below_zero", "Inventory.Settings.IssueBelowZero",
                ParameterType.Boolean, "false");

        services.AddScoped<IDocumentTypeUsage, InventoryDocumentTypeUsage>();
        services.AddScoped<IStockDocumentChanges, StockDocumentChanges>();

        // Exposes stock levels to the agent under the stock-view permission, marked as not
        // financial.
        services.AddAgentTool("stock_levels",
            "Stock of a product in every warehouse: on hand, reserved and available. Services have no stock.",
            AgentToolServiceCollectionExtensions.Schema(new { productId = new { type = "string", description = "Id of the product (find_products)." } }, "productId"),
            async ctx =>
            {
                var productId = ctx.RequiredId("productId");
                var query = ctx.Service<IStockQuery>();
                // Warehouses are fetched as a dictionary keyed by id, so each stock row can be
                // labelled by lookup rather than by a query per row.
                var warehouses = await query.GetWarehousesAsync(ctx.CancellationToken);
                // Queries a one-element product list; the result has one entry per warehouse row
                // returned for that product, and may be empty.
                var levels = await query.GetStockAsync([productId], ctx.CancellationToken);
                return AgentToolResult.Of(new
                {
                    warehouses = levels.Select(l => new
                    {
                        warehouse = warehouses.TryGetValue(l.WarehouseId, out var w) ? $"{w.Code} – {w.Name}" : l.WarehouseId.ToString(),
                        onHand = l.OnHand,
                        reserved = l.Reserved,
                        available = l.Available
                    }),
                    total = new
                    {
                        onHand = levels.Sum(l => l.OnHand),
                        available = levels.Sum(l => l.Available)
                    }
                });
            }, "inventory.stock.view",
            exposesFinancialData: false);

        services.AddScoped<IProductKindGuard, InventoryProductKindGuard>();

        // The cron expression runs the job every 15 minutes. The job's "batch" parameter defaults
        // to "500".
        services.AddScheduledJob<ExpireReservationsJob>("inventory.expire-reservations", "Job.inventory.expire-reservations", "*/15 * * * *")
            .Parameter("batch", "Job.Param.Batch", ParameterType.Number, "500");
        services.AddPermissions(InventoryPermissions.All);
        // Localization resources and validators are read from the contracts assembly, through
        // InventoryPermissions. Help resources come from this plugin's own assembly.
        services.AddLocalizationResources(typeof(InventoryPermissions).Assembly);
        services.AddHelpResources(GetType().Assembly);
        services.AddValidatorsFromAssembly(typeof(InventoryPermissions).Assembly, ServiceLifetime.Scoped);

        services.AddQueryEntity<InventoryDbContext, Warehouse>("inventory.warehouse", "Inventory.Warehouse")
            .Field(nameof(Warehouse.Code), "Common.Code")
            .Field(nameof(Warehouse.Name), "Common.Name")
            .Field(nameof(Warehouse.IsActive), "Common.Active");

        // In the computed fields, {t} stands for the table alias in the SQL fragment. Available is
        // OnHand − Reserved, so 10 on hand with 4 reserved gives 6. BelowZero is true only when
        // OnHand itself is negative. Available is listed as summable even though it is computed.
        services.AddQueryEntity<InventoryDbContext, StockLevel>("inventory.stock-level", "Inventory.Stock", "inventory.stock.view")
            .Summable(nameof(StockLevel.OnHand), nameof(StockLevel.Reserved), "Available")
            .Field(nameof(StockLevel.OnHand), "Inventory.Stock.OnHand", format: "N2")
            .Field(nameof(StockLevel.Reserved), "Inventory.Stock.Reserved", format: "N2")
            .Computed("Available", "Inventory.Stock.Available", "{t}.\"OnHand\" - {t}.\"Reserved\"", ListFieldType.Number, format: "N2")
            .Computed("BelowZero", "Inventory.Stock.BelowZero", "{t}.\"OnHand\" < 0", ListFieldType.Boolean)
            .Relation("Warehouse", "inventory.warehouse", nameof(StockLevel.WarehouseId), "Inventory.Warehouse")
            .Relation("Product", "catalog.product", nameof(StockLevel.ProductId), "Inventory.Product");

        // Rows sort by warehouse code, then product code. The filter panel adds BelowZero, and
        // offers choices for warehouse code.
        services.AddList("inventory.stock", "inventory.stock-level", "Inventory.Stock", "inventory.stock.view")
            .Column("Warehouse.Code", 130)
            .Column("Product.Code", 130)
            .Column("Product.Name")
            .Column(nameof(StockLevel.OnHand), 120)
            .Column(nameof(StockLevel.Reserved), 130)
            .Column("Available", 120)
            .Column("Product.UnitCode", 90)
            .SortBy("Warehouse.Code")
            .SortBy("Product.Code")
            .PageSize(50)
            .Panel("Warehouse.Code", "Product.Code", "Product.Name", "BelowZero")
            .PanelChoices("Warehouse.Code")
            .Rule("inventory.stock.negative-on-hand", nameof(StockLevel.OnHand), "OnHand < 0",
                new ListRuleStyle(Text: ListRuleColor.Red, Bold: true))
            .Rule("inventory.stock.negative-available", "Available", "Available < 0",
                new ListRuleStyle(Text: ListRuleColor.Red, Bold: true));

        services.AddQueryEntity<InventoryDbContext, StockMovement>("inventory.movement", "Inventory.Movements", "inventory.movements.view")
            .Field(nameof(StockMovement.Number), "Common.Number")
            .Field(nameof(StockMovement.Type), "Inventory.Movement.Type")
            .Field(nameof(StockMovement.Status), "Common.Status")
            .Field(nameof(StockMovement.CreatedAt), "Inventory.Movement.CreatedAt")
            .Field(nameof(StockMovement.PostedAt), "Inventory.Movement.PostedAt")
            .Field(nameof(StockMovement.Note), "Inventory.Movement.Note")
            .Field("CorrectedNumber", "Inventory.Movement.Corrects")
            .Computed("IsManual", "Inventory.Movement.Manual",
                "({t}.\"ReferenceType\" IS NULL AND {t}.\"CorrectedMovementId\" IS NULL)", ListFieldType.Boolean)
            .Computed("HasCorrections", "Inventory.Movement.HasCorrections",
                "EXISTS (SELECT 1 FROM inventory.stock_movements c WHERE c.\"CorrectedMovementId\" = {t}.\"Id\")",
                ListFieldType.Boolean)
            .Relation("SourceWarehouse", "inventory.warehouse", nameof(StockMovement.SourceWarehouseId), "Inventory.Movement.Source")
            .Relation("TargetWarehouse", "inventory.warehouse", nameof(StockMovement.TargetWarehouseId), "Inventory.Movement.Target");

        // The list is sorted newest-first by CreatedAt.
        services.AddList("inventory.movements", "inventory.movement", "Inventory.Movements", "inventory.movements.view")
            .Column(nameof(StockMovement.Number), 160)
            .Column(nameof(StockMovement.Type), 160)
            .Column(nameof(StockMovement.Status), 140)
            .Column("SourceWarehouse.Code", 150)
            .Column("TargetWarehouse.Code", 150)
            .Column(nameof(StockMovement.CreatedAt), 160)
            .SortBy(nameof(StockMovement.CreatedAt), desc: true)
            .Require(nameof(StockMovement.Number), nameof(StockMovement.Type), nameof(StockMovement.Status),
                "IsManual", "HasCorrections")
            .PageSize(50);

        // The movement printout adds product code and unit columns and requires the movements-view
        // permission.
        services.AddPrintDefinition<StockMovementPrintProvider>("inventory.movement", "Print.Movement",
                "inventory.movements.view")
            .Column("code", "Common.Code")
            .Column("unit", "Catalog.Product.Unit");

        services.AddDocumentType("inventory.receipt", "Document.GoodsReceipt", DocumentKind.Physical, "PZ");
        services.AddDocumentType("inventory.issue", "Document.GoodsIssue", DocumentKind.Physical, "WZ");
        // Transfer, write-off and repack pass the same trailing arguments as stocktaking above.
        // The other types use the short overload.
        services.AddDocumentType("inventory.transfer", "Document.Transfer", DocumentKind.Physical, "MM", null, default, false, true);
        services.AddDocumentType("inventory.receipt-correction", "Document.ReceiptCorrection", DocumentKind.Physical, "PZK");
        services.AddDocumentType("inventory.issue-correction", "Document.IssueCorrection", DocumentKind.Physical, "WZK");
        services.AddDocumentType("inventory.internal-receipt", "Document.InternalReceipt", DocumentKind.Physical, "PW");
        services.AddDocumentType("inventory.internal-issue", "Document.InternalIssue", DocumentKind.Physical, "RW");
        services.AddDocumentType("inventory.write-off", "Document.WriteOff", DocumentKind.Physical, "LT", null, default, false, true);
        services.AddDocumentType("inventory.repack", "Document.Repack", DocumentKind.Physical, "PP", null, default, false, true);
        services.AddDocumentType("inventory.opening-balance", "Document.OpeningBalance", DocumentKind.Physical, "BO");

        services.AddDashboardShortcut("Inventory.Movement.New", "inventory/movements", "inventory.movement.new",
            "inventory.movements.post", "inventory.movements.view", "e-icons e-export");
        // The route embeds the enum member name of StockMovementType.InternalIssue, so renaming
        // that member changes this URL. The same applies to InternalReceipt below.
        services.AddDashboardShortcut("Document.InternalIssue", $"inventory/internal/new/{StockMovementType.InternalIssue}", null,
            "inventory.internal.manage", "inventory.movements.view", "e-icons e-upload-1", null, "inventory.internal.issue");
        services.AddDashboardShortcut("Document.InternalReceipt", $"inventory/internal/new/{StockMovementType.InternalReceipt}", null,
            "inventory.internal.manage", "inventory.movements.view", "e-icons e-download", null, "inventory.internal.receipt");
        services.AddDashboardShortcut("Inventory.Stocktaking.New", "inventory/stocktakings", "inventory.stocktaking.new",
            "inventory.stocktaking.manage", "inventory.stock.view",
            "e-icons e-check-box", "inventory.stocktaking");

        // The warehouse parameter loads its options from api/inventory/warehouses/options. The
        // "top" parameter defaults to "10".
        services.AddDashboardWidget("inventory.stock", "Inventory.Stock.ChartTitle", "inventory.stock.view")
            .Description("Widget.Stock.Description")
            .Size(4, 3, 3, 2)
            .Parameter("warehouse", "Widget.Param.Warehouse", ParameterType.Select,
                optionsEndpoint: "api/inventory/warehouses/options")
            .Parameter("top", "Widget.Param.Top", ParameterType.Number, "10")
            .InFactoryDashboard(3, 8);
    }

    /// <summary>
    /// Route mapping is delegated entirely to the module's endpoint extension.
    /// </summary>
    public void MapEndpoints(IEndpointRouteBuilder endpoints) => endpoints.MapInventoryEndpoints();
}
