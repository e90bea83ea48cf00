/*
 * Lists sales orders and exposes per-row actions whose visibility depends on each row's status and
 * reservation state, both read from the list row as enums. On initialization the component builds
 * a ribbon action for creating an order, then checks permissions and builds the row actions. Most
 * actions hand off to dialog fields. Cancel and receipt post straight to the orders API and
 * refresh the grid only when the call succeeds. Reopening takes two steps: the row action only
 * stores the order id and an empty reason, and ReopenAsync later posts them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using PrileNix.Sales.Client.Pages;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>
/// Строковых констант статусов в этом модуле больше нет: всё завязано на
/// <see cref="SalesOrderStatus"/>, так что переименование пункта больше не
/// ломает цвет или видимость действия тихим образом.
/// </summary>
public partial class OrderList : PluginComponentBase
{
    /// <summary>
    /// When set, the ribbon's new-order action passes this value to the dialog, and OnParametersSet
    /// derives _customerFilter from it.
    /// </summary>
    [Parameter]
    public Guid? CustomerId { get; set; }

    /// <summary>
    /// Null whenever CustomerId is null; otherwise rebuilt from the id and the previous filter
    /// instance.
    /// </summary>
    private ListFilter? _customerFilter;

    /// <summary>
    /// Runs on every parameter update, so clearing CustomerId drops the filter back to null.
    /// </summary>
    protected override void OnParametersSet() =>
        _customerFilter = CustomerId is { } id ? CustomerFilters.Of(id, _customerFilter, "CustomerId") : null;

    /// <summary>
    /// Dereferenced with ! after successful API calls, so those calls assume the grid has been
    /// assigned by then.
    /// </summary>
    ConfigurableGrid? _grid;
    OrderDialog _dialog = null!;
    OrderInvoiceDialog _invoice = null!;
    [Inject] IPrintService Print { get; set; } = null!;
    [Inject] CurrentPointOfSale Points { get; set; } = null!;
    DeleteDialog _delete = null!;
    IReadOnlyList<RibbonAction> _ribbon = Array.Empty<RibbonAction>();
    IReadOnlyList<ListAction<ListRow>> _actions = Array.Empty<ListAction<ListRow>>();
    bool _canReopen;
    /// <summary>
    /// A non-null value marks a reopen request pending for that order. ReopenAsync clears it only
    /// after a successful post.
    /// </summary>
    Guid? _reopenId;
    string _reopenReason = "";

    /// <summary>
    /// The ribbon is built synchronously. Its lambda reads CustomerId when clicked, so it sees the
    /// parameter value at click time rather than at initialization.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _ribbon =
        [
            RibbonAction.Create("sales.order.new", "Sales.Order.New",
                () => _dialog.OpenAsync(customerId: CustomerId), "sales.orders.manage", "sales.order")
        ];
    }

    // Статус заявки, дошедшей до DTO, — всегда число: завязанность на
    // перечисление, а не на строковый литерал статуса.
    static SalesOrderStatus? Status(ListRow row) => row.Enum<SalesOrderStatus>("Status");

    // Владеет ли заявка зарезервированными остатками: пока не отменена, резерв
    // (или его отказ/распределённость) числится; проверяется состоянием резерва,
    // а не статусом, чтобы получились и «снять резерв», и «завершить».
    static OrderReservationState? ReservationState(ListRow row) =>
        row.Enum<OrderReservationState>("ReservationState");

    /// <summary>
    /// True only for Confirmed and PartiallyShipped. Every reservation action requires this in
    /// addition to its reservation-state check, so a Draft row with a Satisfied state shows none of
    /// them.
    /// </summary>
    static bool Holds(ListRow row) =>
        Status(row) is SalesOrderStatus.Confirmed or SalesOrderStatus.PartiallyShipped;

    /// <summary>
    /// Renders an OrderDetail for each expanded row, passing the row's Id as OrderId. The sequence
    /// numbers 0 and 1 are fixed because the fragment has no branches.
    /// </summary>
    RenderFragment<ListRow> Detail => row => builder =>
    {
        builder.OpenComponent<OrderDetail>(0);
        builder.AddComponentParameter(1, "OrderId", row.Id);
        builder.CloseComponent();
    };

    /// <summary>
    /// The four permission checks are awaited one after another, and _actions is assigned only
    /// after all of them finish. Until then the list holds the empty array from its initializer.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _canManage = await HasPermissionAsync("sales.orders.manage");
        _canShip = await HasPermissionAsync("sales.orders.ship");
        _canInvoice = await HasPermissionAsync("sales.documents.issue");
        _canReopen = await HasPermissionAsync("sales.orders.reopen");
        _actions = RowActions();
    }

    bool _canManage;
    bool _canShip;
    bool _canInvoice;
    ReservationDialogs _reservations = null!;
    ShipOrderDialog _ship = null!;
    CloseOrderShortDialog _closeShort = null!;

    /// <summary>
    /// Each action's When is evaluated against a single row; actions without When, such as print
    /// and delete, are offered for every status. Order values run from 10 to 95 and Group names
    /// which actions belong together. Extend parses the row's ReservedUntil text and passes null if
    /// it is missing or unparseable. Receipt requires a Closed status and an empty Currency.
    /// </summary>
    IReadOnlyList<ListAction<ListRow>> RowActions() =>
    [
        new ListAction<ListRow>
        {
            // Has no Permission and no When. If the row has no Number, the localized Print.Preview
            // text is used as the title.
            Key = "sales.order.print",
            LabelKey = "Print.Print",
            Icon = "e-icons e-print",
            Placement = ListActionPlacement.Both,
            Order = 10,
            Group = "print",
            Run = row => Print.ShowAsync("sales.order", row.Id, row.Text("Number") ?? L["Print.Preview"])
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.confirm",
            LabelKey = "Sales.Order.Confirm",
            Icon = "e-icons e-check",
            Color = ActionColor.Primary,
            Placement = ListActionPlacement.Both,
            Permission = "sales.orders.manage",
            Order = 20,
            Group = "status",
            When = row => Status(row) == SalesOrderStatus.Draft,
            Run = row => _reservations.ConfirmAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.reservation.complete",
            LabelKey = "Sales.Reservation.Complete",
            Icon = "e-icons e-circle-add",
            Color = ActionColor.Primary,
            Permission = "sales.orders.reservations",
            Order = 25,
            Group = "reservation",
            // «Завершить» осмысленно только пока резерв проверяемый: после
            // распределения уже нечего досматривать, после отказа и отпуска не
            // на что (тронуть такой резерв запрещает и сервис).
            When = row => Holds(row) && ReservationState(row) is
                OrderReservationState.Satisfied or OrderReservationState.NeedsMore,
            Run = row => _reservations.CompleteAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.reservation.extend",
            LabelKey = "Sales.Reservation.Extend",
            Icon = "e-icons e-day",
            Permission = "sales.orders.reservations",
            Order = 26,
            Group = "reservation",
            // Продлевается любой удерживаемый резерв: даже отказавший может
            // ждать поставщика на новую дату, дальше уже подстановка.
            When = row => Holds(row) && ReservationState(row) != OrderReservationState.Idle,
            Run = row => _reservations.ExtendAsync(row.Id,
                row.Text("ReservedUntil") is { } until && DateTime.TryParse(until, out var date)
                    ? DateOnly.FromDateTime(date)
                    : null)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.reservation.release",
            LabelKey = "Sales.Reservation.Release",
            Icon = "e-icons e-close",
            Color = ActionColor.Warning,
            Permission = "sales.orders.reservations",
            Order = 27,
            Group = "reservation",
            ConfirmKey = "Sales.Reservation.ReleaseConfirm",
            // Снять можно и после частичного распределения (удерживаемое
            // возвращается на остаток); после полного отпуска — ни к чему.
            When = row => Holds(row) && ReservationState(row) is
                OrderReservationState.Satisfied or OrderReservationState.NeedsMore,
            Run = row => _reservations.ReleaseAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.ship",
            LabelKey = "Sales.Order.Ship",
            Icon = "e-icons e-export",
            Color = ActionColor.Success,
            Placement = ListActionPlacement.Both,
            Permission = "sales.orders.ship",
            Order = 30,
            Group = "status",
            When = row => Status(row) is SalesOrderStatus.Confirmed or SalesOrderStatus.PartiallyShipped,
            Run = row => _ship.OpenAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            // Закрытие с недоотгрузкой: фиксирует текущее как итог (вместо
            // автоматического закрытия в протяжке) и отдаёт долг возвратом
            // предоплаты. Только отгруженная заявка.
            Key = "sales.order.close_short",
            LabelKey = "Sales.Order.CloseShort",
            Icon = "e-icons e-circle-remove",
            Color = ActionColor.Warning,
            Permission = "sales.orders.ship",
            Order = 35,
            Group = "status",
            When = row => Status(row) == SalesOrderStatus.PartiallyShipped,
            Run = row => _closeShort.OpenAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.invoice",
            LabelKey = "Sales.Order.Invoice",
            Icon = "e-icons e-file-new",
            Color = ActionColor.Success,
            Placement = ListActionPlacement.Both,
            Permission = "sales.documents.issue",
            Order = 40,
            Group = "status",
            When = row => Status(row) == SalesOrderStatus.Closed,
            Run = row => _invoice.OpenAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.receipt",
            LabelKey = "Sales.Order.Receipt",
            Icon = "e-icons e-description",
            DocumentType = "sales.receipt",
            Permission = "sales.documents.issue",
            Order = 50,
            Group = "status",
            // Сразу после отгрузки предложен чек, не дожидаясь законченной
            // счёт-фактуры: чек — расчётный документ, и печатать его стоит
            // уже на этом этапе, а закрывать позже. Чек валютной заявки
            // выбивается в точке расчёта, не здесь.
            When = row => Status(row) == SalesOrderStatus.Closed && string.IsNullOrEmpty(row.Text("Currency")),
            Run = row => IssueReceiptAsync(row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.edit",
            LabelKey = "Common.Edit",
            Icon = "e-icons e-edit",
            Permission = "sales.orders.manage",
            Order = 60,
            Group = "edit",
            When = row => Status(row) is SalesOrderStatus.Draft or SalesOrderStatus.Confirmed or SalesOrderStatus.PartiallyShipped,
            Run = row => _dialog.OpenAsync(orderId: row.Id)
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.reopen",
            LabelKey = "Sales.Order.Reopen",
            Icon = "e-icons e-undo",
            Color = ActionColor.Warning,
            // Свое право, не Orders.Manage: отката закрытой заявки хватает не
            // каждому, кто вправе её оформлять.
            Permission = "sales.orders.reopen",
            Order = 70,
            Group = "edit",
            When = row => Status(row) is SalesOrderStatus.Closed,
            Run = row =>
            {
                // Reopen makes no API call here. It remembers the target order so ReopenAsync can
                // post for it later.
                _reopenId = row.Id;
                // Resets any reason typed for an earlier order, so a previous reason is never
                // reused for a different order.
                _reopenReason = "";
                // Forces a re-render so the change in _reopenId is reflected immediately.
                StateHasChanged();
                return Task.CompletedTask;
            }
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.cancel",
            LabelKey = "Sales.Order.Cancel",
            Icon = "e-icons e-close",
            Color = ActionColor.Danger,
            Permission = "sales.orders.manage",
            Order = 90,
            Group = "cancel",
            ConfirmKey = "Sales.Order.CancelConfirm",
            When = row => Status(row) is SalesOrderStatus.Draft or SalesOrderStatus.Confirmed,
            Run = row => RunAsync(row.Id, "cancel", "Sales.Order.Cancelled")
        },
        new ListAction<ListRow>
        {
            Key = "sales.order.delete",
            LabelKey = "Sales.Order.Delete",
            Icon = "e-icons e-trash",
            Color = ActionColor.Danger,
            Permission = "sales.orders.delete",
            Order = 95,
            Group = "cancel",
            Run = row => _delete.OpenAsync([row.Id])
        }
    ];

    /// <summary>
    /// Posts the stored reason for the pending order. If there is no pending id, or the post fails,
    /// it returns and leaves _reopenId as it was.
    /// </summary>
    async Task ReopenAsync()
    {
        // The || short-circuits, so TryAsync runs only when an id is pending. For id X the request
        // goes to api/sales/orders/X/reopen with body Reason = _reopenReason.
        if (_reopenId is not { } id ||
            !await TryAsync(() => Api.PostAsync($"api/sales/orders/{id}/reopen",
                new ReopenOrderRequest { Reason = _reopenReason }),
                successMessageKey: "Sales.Order.Reopened"))
        {
            return;
        }

        // Cleared only after success, before the refresh, so the pending state ends as soon as the
        // server has accepted the reopen.
        _reopenId = null;
        // Reloads the grid so the row shows its new status and the When conditions are evaluated
        // again.
        await _grid!.RefreshAsync();
    }

    /// <summary>
    /// Issues a receipt through the invoice endpoint by setting Type to SalesDocumentType.Receipt.
    /// On success it shows the Sales.Order.Invoiced message.
    /// </summary>
    async Task IssueReceiptAsync(Guid orderId)
    {
        // The current point of sale is awaited before the request is sent.
        await Points.EnsureLoadedAsync();
        if (await TryAsync(() => Api.PostAsync($"api/sales/orders/{orderId}/invoice",
                new IssueDocumentRequest { Type = SalesDocumentType.Receipt }),
                successMessageKey: "Sales.Order.Invoiced"))
        {
            // The grid is refreshed only on success; a failed request leaves the list as it was.
            await _grid!.RefreshAsync();
        }
    }

    /// <summary>
    /// Shared helper for actions that need no request body. For example, cancel on order X posts to
    /// api/sales/orders/X/cancel and passes Sales.Order.Cancelled as the success message key.
    /// </summary>
    async Task RunAsync(Guid orderId, string action, string successKey)
    {
        // The grid refresh depends on TryAsync returning true; on false the method does nothing
        // more.
        if (await TryAsync(() => Api.PostAsync($"api/sales/orders/{orderId}/{action}"), successKey))
        {
            await _grid!.RefreshAsync();
        }
    }
}
