/*
 * Shows cost categories as an editable table, one row per category, plus a button that appends a
 * blank row. On initialization the categories are fetched from the finance API. Each one becomes a
 * Row that pairs its id with a request model, and the row's inputs write straight into that model.
 * A row's save button sends a PUT when the row has an id and a POST when it does not. After a
 * successful save the whole list is reloaded, and the busy flag disables the save buttons while a
 * save is running.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Inputs;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Api;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Client;

public class CostCategoriesEditor : PluginComponentBase
{
    /// <summary>
    /// Rows loaded from the API carry their category id, and rows added in the UI carry a null id.
    /// Every load replaces this list with new Row instances.
    /// </summary>
    private List<Row> _rows = [];
    /// <summary>
    /// Set only for the duration of SaveAsync and passed to the Disabled parameter of every row's
    /// save button, so a second save cannot start mid-request.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "app-lines");

        builder.OpenElement(2, "thead");
        builder.OpenElement(3, "tr");
        builder.OpenElement(4, "th");
        builder.AddContent(5, (string)this.L["Common.Code"]);
        builder.CloseElement();
        builder.OpenElement(6, "th");
        builder.AddContent(7, (string)this.L["Common.Name"]);
        builder.CloseElement();
        builder.OpenElement(8, "th");
        builder.AddContent(9, (string)this.L["Finance.Cost.DefaultDeduction"]);
        builder.CloseElement();
        builder.OpenElement(10, "th");
        builder.AddContent(11, (string)this.L["Common.Active"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "<th></th>");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(14, "tbody");
        foreach (var row in this._rows)
        {
            builder.OpenElement(15, "tr");
            // Keys each table row by its Row instance, so adding a row keeps existing inputs
            // attached to their own data. A reload creates new instances, so every row's
            // components are rebuilt.
            builder.SetKey(row);

            builder.OpenElement(16, "td");
            builder.AddAttribute(17, "style", "width: 110px");
            builder.OpenComponent<SfTextBox>(18);
            builder.AddComponentParameter(19, "Value", row.Model.Code);
            builder.AddComponentParameter(20, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => row.Model.Code = value));
            builder.AddComponentParameter(21, "ValueExpression", (Expression<Func<string>>)(() => row.Model.Code));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.OpenComponent<SfTextBox>(24);
            builder.AddComponentParameter(25, "Value", row.Model.Name);
            builder.AddComponentParameter(26, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => row.Model.Name = value));
            builder.AddComponentParameter(27, "ValueExpression", (Expression<Func<string>>)(() => row.Model.Name));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(29, "td");
            builder.AddAttribute(30, "style", "width: 200px");
            builder.OpenComponent<SfDropDownList<VatDeduction, SelectOption<VatDeduction>>>(31);
            // The option list is built on every render, once for each row.
            builder.AddComponentParameter(32, "DataSource", this.EnumOptions<VatDeduction>());
            builder.AddComponentParameter(33, "Value", row.Model.DefaultDeduction);
            builder.AddComponentParameter(34, "ValueChanged",
                EventCallback.Factory.Create<VatDeduction>(this, value => row.Model.DefaultDeduction = value));
            builder.AddComponentParameter(35, "ValueExpression",
                (Expression<Func<VatDeduction>>)(() => row.Model.DefaultDeduction));
            // Points the dropdown at the Value and Text properties of each SelectOption, which
            // supply the stored VatDeduction and the label shown.
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(fields =>
            {
                fields.OpenComponent<DropDownListFieldSettings>(37);
                fields.AddComponentParameter(38, "Value", "Value");
                fields.AddComponentParameter(39, "Text", "Text");
                fields.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(41, "td");
            builder.AddAttribute(42, "style", "width: 70px");
            builder.OpenElement(43, "input");
            builder.AddAttribute(44, "type", "checkbox");
            // This is a manual two-way bind for a plain checkbox. The bool is formatted into the
            // checked attribute, and the onchange binder parses the browser's value back into
            // IsActive.
            builder.AddAttribute(45, "checked", BindConverter.FormatValue(row.Model.IsActive));
            builder.AddAttribute(46, "onchange",
                EventCallback.Factory.CreateBinder(this, (bool value) => row.Model.IsActive = value, row.Model.IsActive));
            // Marks checked as the attribute the browser changes itself, so the renderer keeps it
            // in step with user clicks.
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "td");
            builder.OpenComponent<SfButton>(49);
            builder.AddComponentParameter(50, "CssClass", "e-small e-primary");
            builder.AddComponentParameter(51, "Disabled", this._busy);
            // Each loop iteration has its own row variable, so each button saves the row it sits
            // in.
            builder.AddComponentParameter(52, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => this.SaveAsync(row)));
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(content =>
                content.AddContent(54, (string)this.L["Common.Save"])));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<SfButton>(56);
        builder.AddComponentParameter(57, "CssClass", "e-small e-flat");
        builder.AddComponentParameter(58, "IconCss", "e-icons e-plus");
        builder.AddComponentParameter(59, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => this._rows.Add(new Row(null, new SaveCostCategoryRequest()))));
        builder.AddAttribute(60, "ChildContent", (RenderFragment)(content =>
            content.AddContent(61, (string)this.L["Common.Add"])));
        builder.CloseComponent();
    }

    protected override Task OnInitializedAsync() => this.LoadAsync();

    /// <summary>
    /// Replaces the whole list with fresh server data. Any unsaved edits and any added rows not yet
    /// saved are discarded.
    /// </summary>
    private Task LoadAsync() => this.TryAsync(async () =>
    {
        var items = await this.Api.GetAsync<List<CostCategoryDto>>("api/finance/costs/categories");
        this._rows = items.Select(c => new Row(c.Id, new SaveCostCategoryRequest
        {
            Code = c.Code,
            Name = c.Name,
            DefaultDeduction = c.DefaultDeduction,
            IsActive = c.IsActive
        })).ToList();
    });

    private async Task SaveAsync(Row row)
    {
        this._busy = true;
        try
        {
            // A row with an id is updated at its own URL, and a row without one is posted to the
            // collection. The returned CreatedResponse is not read here, because the reload that
            // follows brings in the new id.
            var ok = await this.TryAsync(() => row.Id is { } id
                ? this.Api.PutAsync($"api/finance/costs/categories/{id}", row.Model)
                : this.Api.PostAsync<CreatedResponse>("api/finance/costs/categories", row.Model), "Common.Saved");
            if (ok)
            {
                // Reloading only on success turns a newly created row into one with an id, so its
                // next save becomes a PUT instead of a second POST.
                await this.LoadAsync();
            }
        }
        finally
        {
            // Clearing the flag in finally re-enables the buttons even if the save or the reload
            // throws.
            this._busy = false;
        }
    }

    /// <summary>
    /// Id is fixed when the row is created, while Model stays mutable so the input bindings can
    /// edit it.
    /// </summary>
    private sealed class Row(Guid? id, SaveCostCategoryRequest model)
    {
        public Guid? Id => id;
        public SaveCostCategoryRequest Model => model;
    }
}
