/*
 * Sets up the sales module for the first time from one page, with the render tree built by hand.
 * When the page loads it fetches the setup status and prefills the tax id, the name and whether to
 * create a point of sale. The form has three parts: company data, a list of bank accounts, and an
 * optional point of sale with a warehouse. Every input writes straight into the shared `_model`.
 * Save posts that whole model in one request, and a non-null `_result` then swaps the form for a
 * confirmation with navigation buttons.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/* Pierwsza konfiguracja: dane własnego podmiotu, rachunki bankowe i
 * pierwszy punkt sprzedaży (skład + magazyn) zakładane jednym zapisem.
 * Już skonfigurowane → tylko informacja. */
[Authorize(Policy = "Permission:sales.points.manage")]
[Route("/sales/setup")]
public class FirstSetup : PluginComponentBase
{
    /// <summary>
    /// The one request object for the page's lifetime: field setters, checkbox callbacks and the
    /// registry slot all write into it, EditForm is bound to it, and SaveAsync posts it; being
    /// readonly, the reference EditForm holds never changes.
    /// </summary>
    private readonly FirstSetupRequest _model = new();
    /// <summary>
    /// Stays null until the status GET assigns it; while null there is no prefill and no "already
    /// configured" warning.
    /// </summary>
    private FirstSetupStatusDto? _status;
    /// <summary>
    /// Set only by a successful POST; once non-null, BuildRenderTree shows the done view instead of
    /// the form.
    /// </summary>
    private FirstSetupResultDto? _result;
    /// <summary>
    /// True for the duration of SaveAsync; it is passed as Disabled to the submit button.
    /// </summary>
    private bool _busy;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L["Sales.Setup.Title"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-page-header");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, L["Sales.Setup.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "app-message");
        builder.AddContent(9, L["Sales.Setup.Hint"]);
        builder.CloseElement();

        // The warning needs an existing company name or at least one point of sale; bank accounts
        // alone do not trigger it, e.g. CompanyName null, PointsOfSale 0, BankAccounts 2 shows
        // nothing.
        var status = _status;
        if (status is not null && (status.CompanyName is not null || status.PointsOfSale > 0))
        {
            builder.OpenElement(10, "p");
            builder.AddAttribute(11, "class", "app-message app-message-warning");
            // Missing name or tax id is shown as a dash so the formatted message never gets a null
            // argument.
            builder.AddContent(12, L["Sales.Setup.Existing",
                status.CompanyName ?? "–", status.TaxId ?? "–", status.BankAccounts, status.PointsOfSale]);
            builder.CloseElement();
        }

        var result = _result;
        if (result is not null)
        {
            builder.OpenElement(20, "p");
            builder.AddAttribute(21, "class", "app-message");
            builder.AddAttribute(22, "role", "status");
            builder.AddContent(23, L["Sales.Setup.Done", result.BankAccountsAdded]);
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "app-toolbar");
            AddButton(builder, 26, "e-primary", "Sales.PointsOfSale",
                () => Navigation.NavigateTo("sales/points-of-sale"));
            // An empty relative URI resolves to the app's base address.
            AddButton(builder, 27, null, "Sales.Setup.Home",
                () => Navigation.NavigateTo(""));
            builder.CloseElement();
            // Returning here leaves out the EditForm entirely, so after a save the form cannot be
            // submitted again from this view.
            return;
        }

        builder.OpenComponent<EditForm>(40);
        builder.AddComponentParameter(41, "Model", _model);
        // OnSubmit calls SaveAsync on every submit; EditForm runs no validation of its own first,
        // so the server's answer decides what is accepted.
        builder.AddComponentParameter(42, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, SaveAsync));
        // The EditContext argument is ignored; RenderForm is used directly as the fragment and
        // reads `_model` itself.
        builder.AddAttribute(43, "ChildContent", (RenderFragment<EditContext>)(context => RenderForm));
        builder.CloseComponent();
    }

    /// <summary>
    /// Re-run on every render; each section keeps its own fixed block of sequence numbers (100s,
    /// 200s, 300s, 400s) so diffs stay stable while the point-of-sale block appears and disappears.
    /// </summary>
    private void RenderForm(RenderTreeBuilder builder)
    {
        // 1. dane podmiotu
        builder.OpenElement(100, "fieldset");
        builder.AddAttribute(101, "class", "app-fieldset");
        builder.OpenElement(102, "legend");
        builder.AddContent(103, "1. ");
        builder.AddContent(104, L["Sales.Setup.Company"]);
        builder.CloseElement();

        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "app-form-columns");
        AddTextField(builder, 110, "app-field", "Sales.Customer.TaxId", true,
            _model.TaxId, value => _model.TaxId = value, () => _model.TaxId);

        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "app-field app-span-2");
        // The slot gets the same `_model` instance and an OnFilled callback bound to
        // StateHasChanged, so anything it writes into the model shows on screen once it invokes
        // that callback.
        builder.OpenComponent<ExtensionSlot>(113);
        builder.AddComponentParameter(114, "Name", "sales.setup.registry");
        builder.AddComponentParameter(115, "Parameters", (IDictionary<string, object>)new Dictionary<string, object>
        {
            ["Model"] = _model,
            ["OnFilled"] = EventCallback.Factory.Create(this, StateHasChanged)
        });
        builder.CloseComponent();
        builder.CloseElement();

        AddTextField(builder, 120, "app-field app-span-2", "Common.Name", true,
            _model.Name, value => _model.Name = value, () => _model.Name);
        AddTextField(builder, 121, "app-field app-span-2", "Sales.Customer.Street", false,
            _model.Street, value => _model.Street = value, () => _model.Street);
        AddTextField(builder, 122, "app-field", "Sales.Customer.PostalCode", false,
            _model.PostalCode, value => _model.PostalCode = value, () => _model.PostalCode);
        AddTextField(builder, 123, "app-field", "Sales.Customer.City", false,
            _model.City, value => _model.City = value, () => _model.City);
        AddTextField(builder, 124, "app-field", "Sales.Setup.Country", false,
            _model.Country, value => _model.Country = value, () => _model.Country);
        builder.CloseElement();
        builder.CloseElement();

        // 2. rachunki bankowe
        builder.OpenElement(200, "fieldset");
        builder.AddAttribute(201, "class", "app-fieldset");
        builder.OpenElement(202, "legend");
        builder.AddContent(203, "2. ");
        builder.AddContent(204, L["Sales.Setup.BankAccounts"]);
        builder.CloseElement();

        builder.OpenElement(205, "p");
        builder.AddAttribute(206, "class", "app-message");
        builder.AddContent(207, L["Sales.Setup.BankAccountsHint"]);
        builder.CloseElement();

        // Every iteration reuses sequence numbers 210–223 with no key, so account rows are matched
        // by position when the list re-renders.
        foreach (var account in _model.BankAccounts)
        {
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "app-form-columns");
            // Accounts not taken from the registry, i.e. typed by hand, get an extra warning under
            // the number field.
            AddTextField(builder, 212, "app-field app-span-2", "Sales.Setup.AccountNumber", true,
                account.Number, value => account.Number = value, () => account.Number,
                account.FromRegistry ? null : "Sales.Setup.AccountTyped");
            AddTextField(builder, 213, "app-field", "Common.Name", true,
                account.Name, value => account.Name = value, () => account.Name);
            AddTextField(builder, 214, "app-field", "Sales.Setup.BankName", false,
                account.BankName, value => account.BankName = value, () => account.BankName);

            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "app-field");
            builder.OpenComponent<SfCheckBox<bool>>(217);
            builder.AddComponentParameter(218, "Label", (string)L["Sales.Setup.DefaultAccount"]);
            builder.AddComponentParameter(219, "Checked", account.IsDefault);
            // Checked is bound one way; SetDefault decides the new value for every account, not
            // just this one.
            builder.AddComponentParameter(220, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, on => SetDefault(account, on)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "class", "app-field");
            // The click runs after rendering has finished, so removing from the list here does not
            // disturb the foreach above; the EventCallback re-renders afterwards.
            AddButton(builder, 223, "e-small e-flat", "Common.Delete",
                () => _model.BankAccounts.Remove(account));
            builder.CloseElement();
            builder.CloseElement();
        }

        AddButton(builder, 230, "e-small", "Sales.Setup.AddAccount", AddAccount);
        builder.CloseElement();

        // 3. punkt sprzedaży
        builder.OpenElement(300, "fieldset");
        builder.AddAttribute(301, "class", "app-fieldset");
        builder.OpenElement(302, "legend");
        builder.AddContent(303, "3. ");
        builder.AddContent(304, L["Sales.Setup.PointOfSale"]);
        builder.CloseElement();

        builder.OpenComponent<SfCheckBox<bool>>(305);
        builder.AddComponentParameter(306, "Label", (string)L["Sales.Setup.CreatePointOfSale"]);
        builder.AddComponentParameter(307, "Checked", _model.CreatePointOfSale);
        builder.AddComponentParameter(308, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, value => _model.CreatePointOfSale = value));
        // The expression identifies the model property the checkbox is bound to, as Blazor form
        // inputs expect.
        builder.AddComponentParameter(309, "CheckedExpression",
            (Expression<Func<bool>>)(() => _model.CreatePointOfSale));
        builder.CloseComponent();

        // The point-of-sale fields are only hidden when unchecked; values already typed stay in
        // `_model` and are posted along with the flag.
        if (_model.CreatePointOfSale)
        {
            builder.OpenElement(310, "p");
            builder.AddAttribute(311, "class", "app-message");
            builder.AddContent(312, L["Sales.Setup.PointOfSaleHint"]);
            builder.CloseElement();

            builder.OpenElement(313, "div");
            builder.AddAttribute(314, "class", "app-form-columns");
            AddTextField(builder, 315, "app-field", "Sales.Setup.PointOfSaleCode", true,
                _model.PointOfSaleCode, value => _model.PointOfSaleCode = value, () => _model.PointOfSaleCode);
            AddTextField(builder, 316, "app-field", "Sales.Setup.PointOfSaleName", true,
                _model.PointOfSaleName, value => _model.PointOfSaleName = value, () => _model.PointOfSaleName);
            AddTextField(builder, 317, "app-field", "Sales.Setup.WarehouseCode", true,
                _model.WarehouseCode, value => _model.WarehouseCode = value, () => _model.WarehouseCode);
            AddTextField(builder, 318, "app-field", "Sales.Setup.WarehouseName", true,
                _model.WarehouseName, value => _model.WarehouseName = value, () => _model.WarehouseName);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "app-toolbar");
        builder.OpenComponent<SfButton>(402);
        builder.AddComponentParameter(403, "CssClass", "e-primary");
        // Disabled while SaveAsync is awaiting, so a second click cannot start a parallel POST.
        builder.AddComponentParameter(404, "Disabled", _busy);
        builder.AddComponentParameter(405, "type", "submit");
        builder.AddAttribute(406, "ChildContent", (RenderFragment)(content => content.AddContent(407, L["Sales.Setup.Save"])));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The `required` flag only adds the " *" marker to the label; it enforces nothing. The setter
    /// is wrapped in an EventCallback on this component, so each change re-renders the page, and
    /// the expression ties the textbox to its model property.
    /// </summary>
    private void AddTextField(RenderTreeBuilder builder, int sequence, string cssClass, string labelKey, bool required,
        string value, Action<string> setter, Expression<Func<string>> expression, string? warningKey = null)
    {
        // The region gives the helper its own sequence space (0–12), so it can be called many
        // times with one outer sequence each.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "app-label");
        builder.AddContent(4, L[labelKey]);
        if (required)
        {
            builder.AddContent(5, " *");
        }
        builder.CloseElement();

        builder.OpenComponent<SfTextBox>(6);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        builder.AddComponentParameter(9, "ValueExpression", expression);
        builder.CloseComponent();

        if (warningKey is not null)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "app-message app-message-warning");
            builder.AddContent(12, L[warningKey]);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A null cssClass leaves out the CssClass parameter, so the button keeps its default look.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string? cssClass, string textKey, Action onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(1, "CssClass", cssClass);
        }
        // The callback's receiver is this component, so it re-renders after onClick; that is why
        // Remove and the navigation lambdas never call StateHasChanged.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(4, L[textKey])));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Blazor renders once while this awaits, so the form can first appear unfilled; the prefill
    /// shows on the render after the GET returns.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await TryAsync(async () =>
        {
            _status = await Api.GetAsync<FirstSetupStatusDto>("api/sales/setup");
        });

        if (_status is not null)
        {
            // Only the tax id and name are prefilled, with null turned into an empty string; the
            // address fields keep their defaults.
            _model.TaxId = _status.TaxId ?? "";
            _model.Name = _status.CompanyName ?? "";

            // domyślnie zakłada dostarczony POS tylko jeśli żaden nie istnieje
            _model.CreatePointOfSale = _status.PointsOfSale == 0;
        }
    }

    /// <summary>
    /// Both initializer expressions read Count before Add runs: with two accounts the new one is
    /// named "Rachunek 3" and is not default, while the very first account is named "Rachunek 1"
    /// and is default.
    /// </summary>
    private void AddAccount() =>
        _model.BankAccounts.Add(new FirstSetupBankAccount
        {
            Name = $"Rachunek {_model.BankAccounts.Count + 1}",
            IsDefault = _model.BankAccounts.Count == 0
        });

    /// <summary>
    /// Unchecking is ignored, so the model keeps its default; the checkbox is re-rendered from
    /// IsDefault and shows as checked again. Checking one account clears all the others. For
    /// example, with three accounts, checking the second gives false, true, false.
    /// </summary>
    private void SetDefault(FirstSetupBankAccount account, bool on)
    {
        // domyślny musi istnieć (validator nie przepuści konta bez domyślnego)
        if (!on)
        {
            return;
        }

        foreach (var current in _model.BankAccounts)
        {
            // Reference comparison tells accounts apart even when two have identical fields.
            current.IsDefault = ReferenceEquals(current, account);
        }
    }

    private async Task SaveAsync()
    {
        // Set before the first await so the render during the request shows the button disabled;
        // finally clears it even if the call throws.
        _busy = true;
        try
        {
            await TryAsync(async () =>
            {
                // `_result` is assigned only when PostAsync returns; until then the form stays on
                // screen.
                _result = await Api.PostAsync<FirstSetupResultDto>("api/sales/setup", _model);
            }, "Sales.Setup.Saved");
        }
        finally
        {
            _busy = false;
        }
    }
}
