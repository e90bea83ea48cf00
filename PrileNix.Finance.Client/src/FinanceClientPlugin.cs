/*
 * Registers the finance module's client side into the service collection in one Configure call. It
 * adds localization resources, validators, a "finance" menu group with its pages, administration
 * pages, a create window, row actions on the settlements and sales orders lists, components for
 * sales CRM slots and dashboard widgets. The list actions' When predicates and Run delegates are
 * only stored here. When decides per row whether an action is offered, and Run resolves
 * NavigationManager, IApiClient, INotifier or IStringLocalizer from the context's services when it
 * is invoked. Menu items, list actions and slot components each carry a permission key, and some
 * share one, such as cash and bank both using "finance.cash.view".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using FluentValidation;
using PrileNix.Contracts.Client; using PrileNix.Contracts.Client.Lists; using Syncfusion.Blazor.DropDowns; using Syncfusion.Blazor.Grids; using Microsoft.AspNetCore.Components; using Microsoft.AspNetCore.Components.Forms; using Microsoft.AspNetCore.Components.Web; using Syncfusion.Blazor.Buttons; using Microsoft.Extensions.Localization; using PrileNix.Contracts; using Syncfusion.Blazor.Inputs; using Syncfusion.Blazor.Calendars;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Security;
using PrileNix.Finance.Contracts;
using PrileNix.Sales.Contracts;

namespace PrileNix.Finance.Client;

/// <summary>
/// Modul financí na straně klienta: menu a správa, akce zaplacení dokladů
/// (pokladna/banka), zápočty a sloty v sales CRM (platby v detailu objednávky,
/// doklady a zápočty v zákaznickém detailu) a widgety přehledu.
/// </summary>
public sealed class FinanceClientPlugin : IClientPlugin
{
    /// <summary>
    /// Group key used by the menu group and by every finance menu item below.
    /// </summary>
    public const string MenuGroup = "finance";

    /// <inheritdoc />
    public void Configure(IServiceCollection services)
    {
        // Resources are taken from the assembly that contains FinancePermissions.
        services.AddLocalizationResources(typeof(FinancePermissions).Assembly);
        services.AddSingleton<IValidator<SaveRegisterRequest>, SaveRegisterRequestValidator>();

        // Čistá shell nemá vlastní finance UI — modul si přidá vlastní menu skupinu,
        // položky a strany.
        services.AddMenuGroup(new MenuGroupDefinition(MenuGroup, "Menu.Finance", 25));
        // One window type is registered for three create keys: a cost and the two note kinds.
        services.AddCreateWindow<FinanceCreateWindow>(
            "finance.cost.new", "finance.note.debit", "finance.note.credit");
        // The Compensations page reuses the settlements view permission rather than having its
        // own.
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Finance.Settlements", "finance/settlements", 10, "finance.settlements.view"));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Finance.Compensations", "finance/compensations", 15, "finance.settlements.view"));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Finance.Cash", "finance/cash", 20, "finance.cash.view"));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Finance.Bank", "finance/bank", 30, "finance.cash.view"));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Finance.Costs", "finance/costs", 40, "finance.costs.view"));
        services.AddMenuItem(new MenuItemDefinition(MenuGroup, "Finance.Notes", "finance/notes", 45, "finance.notes.view"));

        services.AddSingleton<IValidator<SaveCostDocumentRequest>, SaveCostDocumentRequestValidator>();

        // Konfigurace pluginu v systémové správě (pluginy → nabídka „Správa“).
        services.AddMenuItem(new MenuItemDefinition(
            "administration", "Finance.Registers", "finance/registers",
            72, "finance.registers.manage"));
        // These two pages go into the "administration" group, not the finance group, and need the
        // manage permissions instead of view.
        services.AddMenuItem(new MenuItemDefinition(
            "administration", "Finance.Cost.Categories", "finance/cost-categories",
            76, "finance.costs.manage"));

        // Akce z řádku seznamu Doklady: zaplacení v pokladně/bance — navigace
        // na stránku registru s předvybraným dokladem.
        foreach (var (key, (registerRoute, label, order)) in new[]
        {
            ("finance.settlement.pay-cash", ("cash", "Finance.Settlement.PayCash", 10)),
            ("finance.settlement.pay-bank", ("bank", "Finance.Settlement.PayBank", 11)),
        })
        {
            // Each tuple yields one action. The route segment is put into the URL, so pay-bank on
            // a row with Id X navigates to "finance/bank?settlement=X". The action is hidden once
            // the row's Status is Settled.
            services.AddListAction(new ListActionDefinition
            {
                ListKey = "finance.settlements",
                Key = key,
                LabelKey = label,
                Icon = "e-icons e-sum",
                Permission = "finance.cash.operate",
                Order = order,
                Group = "settle",
                When = row => row.Enum<SettlementStatus>("Status") != SettlementStatus.Settled,
                Run = context =>
                {
                    // Navigation is synchronous, so a completed task is returned.
                    context.Services.GetRequiredService<NavigationManager>().NavigateTo(
                        $"finance/{registerRoute}?settlement={context.Row.Id}");
                    return Task.CompletedTask;
                },
            });
        }

        // Zápočet s protistranou — nabízí se z řádku Doklady.
        services.AddListAction(new ListActionDefinition
        {
            ListKey = "finance.settlements",
            Key = "finance.settlement.compensate",
            LabelKey = "Finance.Compensation.WithCustomer",
            DocumentType = "finance.compensation",
            Permission = "finance.settlements.manage",
            Order = 12,
            Group = "settle",
            When = row => row.Enum<SettlementStatus>("Status") != SettlementStatus.Settled
                         && row["CustomerId"] != null,
            Run = async context =>
            {
                // Services are resolved from the action context when it runs, not captured at
                // registration.
                var api = context.Services.GetRequiredService<IApiClient>();
                var notifier = context.Services.GetRequiredService<INotifier>();
                var localizer = context.Services.GetRequiredService<IStringLocalizer>();
                try
                {
                    // Counterparts are this customer's settlements of a different Kind with
                    // Remaining above zero. The clicked row has the same Kind, so the Kind filter
                    // already keeps it out of the list.
                    var kind = context.Row.Enum<SettlementKind>("Kind");
                    // The customer id comes from the row's CustomerId column, which When has
                    // already checked is not null.
                    var counterparts = (await api.GetAsync<List<SettlementDto>>(
                            $"api/finance/settlements/customer/{context.Row["CustomerId"]}"))
                        .Where(s => s.Kind != kind && s.Remaining > 0)
                        .Select(s => s.Id).ToList();
                    // With no counterparts the user gets an error and no compensation request is
                    // posted.
                    if (counterparts.Count == 0)
                    {
                        notifier.Error(localizer["Finance.Compensation.NoCounterparts"]);
                        return;
                    }
                    // Jeden doklad pro všechny zvolené protinohy (ne po jednom).
                    var r = await api.PostAsync<CompensationResultDto>(
                        "api/finance/settlements/compensate-many", new CompensateManyRequest
                        {
                            SettlementIds = new List<Guid> { context.Row.Id }
                                .Concat(counterparts).ToList(),
                        });
                    // A null document number is shown as empty text, and the amount is formatted
                    // N2, for example 1234.5 as "1,234.50" under an English culture.
                    notifier.Success(localizer["Finance.Compensation.DoneDocument",
                        r.Number ?? "", r.Amount.ToString("N2")]);
                    // After success the user is taken to the new compensation's detail by its
                    // returned Id.
                    context.Services.GetRequiredService<NavigationManager>()
                        .NavigateTo($"finance/compensations/{r.Id}");
                }
                catch (ApiException ex)
                {
                    // Only ApiException is turned into a notification, and any other exception
                    // propagates out of Run.
                    notifier.Error(ex.Message);
                }
            },
        });

        // Komponenty do slotů vystavených sales CRM.
        services.AddSlotComponent<CustomerSettlementsTab>(
            "sales.customer.settlements", 0, "finance.settlements.view");
        // The tab key comes from SalesExtensibility.CustomerTab rather than a literal string.
        services.AddSlotComponent<CustomerCompensations>(
            SalesExtensibility.CustomerTab("compensations"), 25, "finance.settlements.view");
        // Payments in the order detail need only the cash view permission.
        services.AddSlotComponent<OrderPayments>(
            "sales.order.payments", 0, "finance.cash.view");
        services.AddSlotComponent<DocumentSettlementPanel>(
            "sales.document.panel", 5, "finance.settlements.view");

        // Akce z řádku seznamu objednávek (podle sloupců Status/Currency).
        services.AddListAction(new ListActionDefinition
        {
            ListKey = "sales.orders",
            Key = "finance.order.receive-payment",
            LabelKey = "Finance.OrderPayment.Receive",
            Icon = "e-icons e-sum",
            Color = ActionColor.Primary,
            Permission = "finance.cash.operate",
            Order = 45,
            Group = "payments",
            When = row => row.Enum<SalesOrderStatus>("Status") is not (SalesOrderStatus.Closed or SalesOrderStatus.Cancelled)
                         && string.IsNullOrEmpty(row.Text("Currency")),
            Run = context =>
            {
                // The action is offered only for orders that are neither Closed nor Cancelled and
                // whose Currency text is empty. It opens the order detail with receive=1 in the
                // query.
                context.Services.GetRequiredService<NavigationManager>()
                    .NavigateTo($"sales/orders/{context.Row.Id}?receive=1");
                return Task.CompletedTask;
            },
        });
        // Same row condition as receiving payment, but guarded by the sales document issue
        // permission and opening the order with advance=1.
        services.AddListAction(new ListActionDefinition
        {
            ListKey = "sales.orders",
            Key = "finance.order.advance-invoice",
            LabelKey = "Finance.OrderPayment.IssueAdvance",
            Icon = "e-icons e-file-new",
            Permission = "sales.documents.issue",
            Order = 46,
            Group = "payments",
            When = row => row.Enum<SalesOrderStatus>("Status") is not (SalesOrderStatus.Closed or SalesOrderStatus.Cancelled)
                         && string.IsNullOrEmpty(row.Text("Currency")),
            Run = context =>
            {
                // Navigation is synchronous, so a completed task is returned.
                context.Services.GetRequiredService<NavigationManager>()
                    .NavigateTo($"sales/orders/{context.Row.Id}?advance=1");
                return Task.CompletedTask;
            },
        });

  // Four dashboard widget components are registered, each under its own key.
  services.AddDashboardWidgetComponent<PrileNix.Finance.Client.Widgets.AgingWidget>("finance.aging"); services.AddDashboardWidgetComponent<PrileNix.Finance.Client.Widgets.DebtorsWidget>("finance.debtors"); services.AddDashboardWidgetComponent<PrileNix.Finance.Client.Widgets.BalancesWidget>("finance.balances"); services.AddDashboardWidgetComponent<PrileNix.Finance.Client.Widgets.CostsWidget>("finance.costs"); }
}
