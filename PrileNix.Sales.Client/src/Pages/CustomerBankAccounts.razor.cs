/*
 * Renders a Blazor table of a customer's bank accounts from the Accounts parameter. When CanManage
 * is set, it also renders edit and delete buttons on each row, an add button, and a dialog form.
 * The dialog is bound to the private _model. Open fills _model from a row or a blank request and
 * shows the dialog. SaveAsync then PUTs or POSTs _model depending on whether an account id is
 * being edited, and DeleteAsync sends a DELETE. After a successful save or delete the component
 * only raises OnChanged and never changes Accounts itself, so the refreshed list must come back
 * from the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Pages;

/// <summary>
/// The customer's bank accounts with their white-list check status. Numbers are listed
/// in grouped form (<c>PL61 1090 ...</c>).
/// </summary>
public class CustomerBankAccounts : PluginComponentBase
{
    /// <summary>The customer whose accounts are listed.</summary>
    [Parameter] public Guid CustomerId { get; set; }

    /// <summary>The customer's accounts.</summary>
    [Parameter] public IReadOnlyList<CustomerBankAccountDto> Accounts { get; set; } = [];

    /// <summary>Whether the host form can be edited — hides the maintenance buttons.</summary>
    [Parameter] public bool CanManage { get; set; }

    /// <summary>Notifies the host that the accounts changed (create, edit, or delete).</summary>
    [Parameter] public EventCallback OnChanged { get; set; }

    /// <summary>Formats a domestic account number as <c>PL61 1090 1014 0000 0712 1981 2874</c>.</summary>
    internal static string Format(string number) =>
        number.Length == 26 && number.All(char.IsAsciiDigit)
            ? $"{number[..2]} {string.Join(" ", Enumerable.Range(0, 6).Select(i => number.Substring(2 + (i * 4), 4)))}"
            : number;

    /// <summary>
    /// Two-way bound to the dialog inputs. Open replaces it with a new instance every time, so
    /// values typed into a cancelled dialog are discarded on the next open.
    /// </summary>
    private SaveCustomerBankAccountRequest _model = new();
    /// <summary>
    /// Dialog visibility. Open sets it; Cancel, a successful save, or the dialog's own
    /// VisibleChanged clear it.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Id of the account being edited, or null for a new one. SaveAsync uses it to choose between
    /// PUT and POST.
    /// </summary>
    private Guid? _editingId;

    /// <summary>
    /// Sequence numbers are fixed literals, not computed. Every loop iteration reuses the same
    /// numbers, and Blazor's diffing relies on each code position keeping its number, so new
    /// elements need unused literals.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "app-lines");
        builder.OpenElement(2, "thead");
        builder.OpenElement(3, "tr");
        builder.OpenElement(4, "th");
        builder.AddContent(5, (string)L["Sales.BankAccount.Number"]);
        builder.CloseElement();
        builder.OpenElement(7, "th");
        builder.AddContent(8, (string)L["Sales.BankAccount.Description"]);
        builder.CloseElement();
        builder.OpenElement(10, "th");
        builder.AddContent(11, (string)L["Sales.BankAccount.WhiteList"]);
        builder.CloseElement();
        // The empty header matches the actions cell that every body row emits, even when CanManage
        // is false, so the column counts always line up.
        builder.AddMarkupContent(12, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "tbody");
        foreach (var account in Accounts)
        {
            builder.OpenElement(15, "tr");

            builder.OpenElement(16, "td");
            builder.OpenElement(17, "code");
            // Format groups only a 26-character, all-ASCII-digit string. For example,
            // 61109010140000071219812874 becomes 61 1090 1014 0000 0712 1981 2874 (first two
            // characters, then six groups of four). Anything else, including a number already
            // starting with letters, is shown unchanged.
            builder.AddContent(18, Format(account.Number));
            builder.CloseElement();
            if (account.IsDefault)
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "class", "app-badge");
                builder.AddContent(21, (string)L["Sales.BankAccount.Default"]);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddContent(24, account.Description);
            if (account.FromRegistry)
            {
                builder.OpenElement(25, "span");
                builder.AddAttribute(26, "class", "app-message");
                builder.AddContent(27, "(");
                builder.AddContent(28, (string)L["Sales.BankAccount.FromRegistry"]);
                builder.AddContent(29, ")");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(31, "td");
            // OnWhiteList is a nullable bool. Null leaves the cell empty, true gives a success
            // badge, and false gives a danger badge. The badge tooltip carries RequestId, and a
            // null CheckedAt adds no date text.
            if (account.OnWhiteList is { } onList)
            {
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", onList ? "app-badge app-badge-success" : "app-badge app-badge-danger");
                builder.AddAttribute(34, "title", account.RequestId);
                builder.AddContent(35, (string)L[onList ? "Sales.BankAccount.OnList" : "Sales.BankAccount.NotOnList"]);
                builder.AddContent(36, " ");
                builder.AddContent(37, account.CheckedAt?.ToLocalTime().ToString("d"));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(39, "td");
            builder.AddAttribute(40, "class", "app-actions");
            // The cell itself is still emitted when buttons are hidden, keeping the row shape
            // constant.
            if (CanManage)
            {
                builder.OpenComponent<SfButton>(41);
                builder.AddComponentParameter(42, "CssClass", "e-small e-flat");
                // The lambda captures the foreach variable, which C# scopes per iteration, so each
                // button acts on its own row's account.
                builder.AddComponentParameter(43, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(account)));
                builder.AddAttribute(44, "ChildContent", (RenderFragment)(content => content.AddContent(45, (string)L["Common.Edit"])));
                builder.CloseComponent();

                builder.OpenComponent<SfButton>(47);
                builder.AddComponentParameter(48, "CssClass", "e-small e-flat");
                builder.AddComponentParameter(49, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAsync(account)));
                builder.AddAttribute(50, "ChildContent", (RenderFragment)(content => content.AddContent(51, (string)L["Common.Delete"])));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (CanManage)
        {
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "app-toolbar");
            builder.OpenComponent<SfButton>(54);
            builder.AddComponentParameter(55, "IconCss", "e-icons e-plus");
            // Passing null makes Open start a blank request instead of copying a row.
            builder.AddComponentParameter(56, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Open(null)));
            builder.AddAttribute(57, "ChildContent", (RenderFragment)(content => content.AddContent(58, (string)L["Sales.BankAccount.Add"])));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The dialog is always in the tree. VisibleChanged writes back into _open so that closing
        // through the dialog itself keeps the field in sync with what is shown.
        builder.OpenComponent<AppDialog>(59);
        builder.AddComponentParameter(60, "Key", "sales.customer.bank-account");
        builder.AddComponentParameter(61, "Width", "520px");
        builder.AddComponentParameter(62, "Title", (string)L["Sales.Card.BankAccounts"]);
        builder.AddComponentParameter(63, "Visible", _open);
        builder.AddComponentParameter(64, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _open = value));
        builder.AddAttribute(65, "ChildContent", (RenderFragment)(body =>
        {
            // Nothing is rendered while closed. The inputs are therefore built again on each
            // opening and read the model that Open just assigned.
            if (!_open)
                return;

            body.OpenElement(66, "div");
            body.AddAttribute(67, "class", "app-field");
            body.OpenElement(68, "label");
            body.AddAttribute(69, "class", "app-label");
            body.AddContent(70, (string)L["Sales.BankAccount.Number"]);
            body.AddContent(71, " *");
            body.CloseElement();
            body.OpenComponent<SfTextBox>(73);
            // The placeholder shows the grouped form, but whatever is typed is stored in
            // _model.Number as-is; this component does not normalize it.
            body.AddComponentParameter(74, "Placeholder", "PL61 1090 1014 0000 0712 1981 2874");
            body.AddComponentParameter(75, "Value", _model.Number);
            body.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Number = value));
            body.AddComponentParameter(77, "ValueExpression", (Expression<Func<string>>)(() => _model.Number));
            body.CloseComponent();
            body.CloseElement();

            body.OpenElement(79, "div");
            body.AddAttribute(80, "class", "app-field");
            body.OpenElement(81, "label");
            body.AddAttribute(82, "class", "app-label");
            body.AddContent(83, (string)L["Sales.BankAccount.Description"]);
            body.CloseElement();
            body.OpenComponent<SfTextBox>(85);
            body.AddComponentParameter(86, "Value", _model.Description);
            body.AddComponentParameter(87, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _model.Description = value));
            body.AddComponentParameter(88, "ValueExpression", (Expression<Func<string>>)(() => _model.Description));
            body.CloseComponent();
            body.CloseElement();

            body.OpenElement(90, "div");
            body.AddAttribute(91, "class", "app-field");
            body.OpenComponent<SfCheckBox<bool>>(92);
            body.AddComponentParameter(93, "Label", (string)L["Sales.BankAccount.Default"]);
            body.AddComponentParameter(94, "Checked", _model.IsDefault);
            body.AddComponentParameter(95, "CheckedChanged", EventCallback.Factory.Create<bool>(this, value => _model.IsDefault = value));
            body.AddComponentParameter(96, "CheckedExpression", (Expression<Func<bool>>)(() => _model.IsDefault));
            body.CloseComponent();
            body.CloseElement();

            body.OpenElement(98, "div");
            body.AddAttribute(99, "class", "app-actions");
            body.OpenComponent<SfButton>(100);
            body.AddComponentParameter(101, "CssClass", "e-primary");
            // SaveAsync keeps the dialog open on failure, so the entered values stay available for
            // another try.
            body.AddComponentParameter(102, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            body.AddAttribute(103, "ChildContent", (RenderFragment)(content => content.AddContent(104, (string)L["Common.Save"])));
            body.CloseComponent();
            body.OpenComponent<SfButton>(106);
            // Cancel only hides the dialog. Nothing is sent, and _model is left for the next Open
            // to replace.
            body.AddComponentParameter(107, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
            body.AddAttribute(108, "ChildContent", (RenderFragment)(content => content.AddContent(109, (string)L["Common.Cancel"])));
            body.CloseComponent();
            body.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// For a new account, IsDefault is preset only when the list is empty; for example, with zero
    /// accounts the first one starts checked, and with one or more it starts unchecked. For an
    /// edit, only Number, Description and IsDefault are copied, so white-list status and registry
    /// origin are never sent back.
    /// </summary>
    private void Open(CustomerBankAccountDto? account)
    {
        _editingId = account?.Id;
        _model = account is null
            ? new SaveCustomerBankAccountRequest { IsDefault = Accounts.Count == 0 }
            : new SaveCustomerBankAccountRequest
            {
                Number = account.Number,
                Description = account.Description,
                IsDefault = account.IsDefault
            };
        _open = true;
    }

    private async Task SaveAsync()
    {
        // Both branches go through TryAsync with the Common.Saved message key, and its boolean
        // result decides what follows. The CreatedResponse from the POST is not used here, because
        // the list only changes through the host.
        var ok = _editingId is { } id
            ? await TryAsync(() => Api.PutAsync($"api/sales/customers/{CustomerId}/bank-accounts/{id}", _model), "Common.Saved")
            : await TryAsync(() => Api.PostAsync<PrileNix.Contracts.Api.CreatedResponse>(
                $"api/sales/customers/{CustomerId}/bank-accounts", _model), "Common.Saved");

        // On failure the dialog stays open and OnChanged is not raised.
        if (ok)
        {
            _open = false;
            await OnChanged.InvokeAsync();
        }
    }

    private async Task DeleteAsync(CustomerBankAccountDto account)
    {
        // There is no confirmation step before the request. OnChanged fires only when TryAsync
        // reports success.
        if (await TryAsync(() => Api.DeleteAsync($"api/sales/customers/{CustomerId}/bank-accounts/{account.Id}"), "Common.Deleted"))
            await OnChanged.InvokeAsync();
    }
}
