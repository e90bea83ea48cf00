/*
 * Shows a modal dialog that previews one or more selected documents and then deletes them through
 * the documents API. OpenAsync loads one preview per id and opens the dialog. BuildRenderTree and
 * RenderContent lay out each preview's notices and a confirmation input, and RenderFooter holds
 * the button that runs DeleteAsync. The fields _previews, _typed, _reason, _open and _busy are the
 * shared state, and Deletable, Cancels and Confirmed are recomputed from them on every render, so
 * the button follows the user's input. OnDeleted is raised only after at least one document was
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Documents;

namespace PrileNix.Contracts.Client;

/// <summary>
/// Общий диалог удаления документов из списка. Для каждого документа
/// показывает блокировки, предупреждения и последствия удаления. Если
/// удаление документа означает его отмену, вместо сверки нужна причина.
/// </summary>
public class DeleteDialog : PluginComponentBase
{
    /// <summary>
    /// Drives the dialog's Visible parameter. OpenAsync sets it. The footer's cancel button, a
    /// DeleteAsync that deletes at least one document, or the dialog's own close through
    /// VisibleChanged clear it.
    /// </summary>
    bool _open;
    /// <summary>
    /// True while DeleteAsync sends its requests; it keeps the action button disabled so a second
    /// click cannot start another pass.
    /// </summary>
    bool _busy;
    List<DeletePreviewDto> _previews = [];
    /// <summary>
    /// Holds the typed confirmation (a number or a count); it and _reason are reset to null each
    /// time OpenAsync opens the dialog.
    /// </summary>
    string? _typed;
    string? _reason;

    /// <summary>Адрес API документов: по нему получается предпросмотр и выполняется удаление.</summary>
    [Parameter, EditorRequired] public string Url { get; set; } = "";

    /// <summary>Вызывается после удаления, чтобы обновить список.</summary>
    [Parameter]
    public EventCallback OnDeleted { get; set; }

    List<DeletePreviewDto> Deletable => _previews.Where(p => p.Deletable).ToList();

    /// <summary>Среди выбранного есть документ, удаление которого — отмена с причиной.</summary>
    bool Cancels => _previews.Any(p => p.Cancels);

    /// <summary>Ключи строк диалога: для отмены — свои.</summary>
    string Key(string name) => Cancels ? "DeleteDialog.Cancel" + name : "DeleteDialog." + name;

    /// <summary>
    /// Подтверждение сверкой: одного — вводом его номера, многих — вводом их
    /// числа. При отмене вместо сверки нужна причина.
    /// </summary>
    bool Confirmed => Cancels
        ? Deletable.Count > 0 && !string.IsNullOrWhiteSpace(_reason)
        : Deletable.Count > 0 && (_previews.Count == 1
            ? string.Equals(_typed?.Trim(), _previews[0].Number, StringComparison.OrdinalIgnoreCase)
            : _typed?.Trim() == Deletable.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// The header shows the single-document title with its number only when exactly one preview is
    /// loaded; otherwise it shows the plural title with the count, including zero.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SfDialog>(0);
        builder.AddComponentParameter(1, "IsModal", true);
        builder.AddComponentParameter(2, "Width", "640px");
        builder.AddComponentParameter(3, "ShowCloseIcon", true);
        // Visible and VisibleChanged give two-way binding, so closing with the close icon writes
        // false back into _open.
        builder.AddComponentParameter(4, "Visible", _open);
        builder.AddComponentParameter(5, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (bool value) => _open = value));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(7);
            dialog.AddAttribute(8, "Header", (RenderFragment)(header =>
                header.AddContent(9, _previews.Count == 1
                    ? L[Key("Title"), _previews[0].Number].Value
                    : L[Key("TitleMany"), _previews.Count].Value)));
            dialog.AddAttribute(10, "Content", (RenderFragment)RenderContent);
            dialog.AddAttribute(75, "FooterTemplate", (RenderFragment)RenderFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    void RenderContent(RenderTreeBuilder content)
    {
        // Nothing is laid out while the dialog is closed, even though the previews from the last
        // opening are still held.
        if (!_open) return;
        foreach (var preview in _previews)
        {
            content.OpenElement(11, "div");
            content.AddAttribute(12, "class", "app-delete-document");
            if (_previews.Count > 1)
            {
                content.OpenElement(13, "h4");
                content.AddContent(14, preview.Number);
                if (!preview.Deletable)
                {
                    content.OpenElement(15, "span");
                    content.AddAttribute(16, "class", "app-badge app-badge-danger");
                    content.AddContent(17, L[Key("NotDeleted")].Value);
                    content.CloseElement();
                }
                content.CloseElement();
            }
            foreach (var blocker in preview.Notices.Where(n => n.Kind == DeleteNoticeKind.Blocking))
            {
                content.OpenElement(18, "p");
                content.AddAttribute(19, "class", "app-message");
                content.OpenElement(20, "span");
                content.AddAttribute(21, "class", "app-badge app-badge-danger");
                content.AddContent(22, L["DeleteDialog.Blocked"].Value);
                content.CloseElement();
                content.AddContent(23, " ");
                // Blocking notices use keys under "Error."; the notice's argument is the format
                // value, or the document number when that argument is null.
                content.AddContent(24, L["Error." + blocker.Code, blocker.Argument ?? preview.Number].Value);
                content.CloseElement();
            }
            foreach (var warning in preview.Notices.Where(n => n.Kind == DeleteNoticeKind.Advisory))
            {
                content.OpenElement(25, "p");
                content.AddAttribute(26, "class", "app-message");
                content.OpenElement(27, "span");
                content.AddAttribute(28, "class", "app-badge app-badge-warning");
                content.AddContent(29, L["DeleteDialog.Warning"].Value);
                content.CloseElement();
                content.AddContent(30, " ");
                content.AddContent(31, L["Delete." + warning.Code, warning.Argument ?? ""].Value);
                var permission = warning.Permission;
                // A permission line appears only when the notice names a permission the user has
                // not been granted; its display name comes from the "Permission." keys.
                if (permission != null && !warning.Granted)
                {
                    content.AddMarkupContent(32, "<br>");
                    content.OpenElement(33, "span");
                    content.AddAttribute(34, "class", "app-badge app-badge-danger");
                    content.AddContent(35, L["DeleteDialog.NeedsPermission", L["Permission." + permission].Value].Value);
                    content.CloseElement();
                }
                content.CloseElement();
            }
            // AdvisoryBlocking notices are gathered into one list under the Effects heading, whose
            // key switches with Cancels.
            if (preview.Notices.Any(n => n.Kind == DeleteNoticeKind.AdvisoryBlocking))
            {
                content.OpenElement(36, "p");
                content.AddContent(37, L[Key("Effects")].Value);
                content.CloseElement();
                content.AddMarkupContent(38, "\n                            ");
                content.OpenElement(39, "ul");
                foreach (var effect in preview.Notices.Where(n => n.Kind == DeleteNoticeKind.AdvisoryBlocking))
                {
                    content.OpenElement(40, "li");
                    content.AddContent(41, L["Delete." + effect.Code, effect.Argument ?? ""].Value);
                    content.CloseElement();
                }
                content.CloseElement();
            }
            content.CloseElement();
        }
        // In cancel mode the reason text area replaces the typed check, and the return keeps the
        // number field from rendering too. With nothing deletable neither input appears and the
        // action button stays disabled.
        if (Deletable.Count > 0 && Cancels)
        {
            content.OpenElement(42, "p");
            content.AddAttribute(43, "class", "app-message");
            content.AddContent(44, L["DeleteDialog.CancelKeeps"].Value);
            content.CloseElement();
            content.AddMarkupContent(45, "\n                    ");
            content.OpenElement(46, "div");
            content.AddAttribute(47, "class", "app-field");
            content.OpenElement(48, "label");
            content.AddAttribute(49, "class", "app-label");
            content.AddContent(50, L["DeleteDialog.Reason"].Value);
            content.CloseElement();
            content.AddMarkupContent(51, "\n                        ");
            content.OpenComponent<SfTextArea>(52);
            // Storing the text on every input event rerenders the component, so the action
            // button's enabled state follows typing without waiting for the value to be committed.
            content.AddComponentParameter(53, "Input",
                EventCallback.Factory.Create<TextAreaInputEventArgs>(this, (TextAreaInputEventArgs e) => _reason = e.Value));
            content.AddComponentParameter(54, "RowCount", 3);
            content.AddComponentParameter(55, "MaxLength", 500);
            content.AddComponentParameter(56, "Value", _reason);
            content.AddComponentParameter(57, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => _reason = value));
            content.AddComponentParameter(58, "ValueExpression",
                (System.Linq.Expressions.Expression<Func<string>>)(() => _reason!));
            content.CloseComponent();
            content.CloseElement();
            return;
        }
        if (Deletable.Count > 0)
        {
            content.OpenElement(59, "p");
            content.AddAttribute(60, "class", "app-message");
            content.AddContent(61, L["DeleteDialog.Gap"].Value);
            content.CloseElement();
            content.AddMarkupContent(62, "\n                    ");
            content.OpenElement(63, "div");
            content.AddAttribute(64, "class", "app-field");
            content.OpenElement(65, "label");
            content.AddAttribute(66, "class", "app-label");
            // With several documents the user types the count of deletable ones, which can be
            // smaller than the selection: 5 selected with 2 blocked asks for 3.
            content.AddContent(67, _previews.Count == 1
                ? L["DeleteDialog.TypeNumber", _previews[0].Number].Value
                : L["DeleteDialog.TypeCount", Deletable.Count].Value);
            content.CloseElement();
            content.AddMarkupContent(68, "\n                        ");
            content.OpenComponent<SfTextBox>(69);
            content.AddComponentParameter(70, "Input",
                EventCallback.Factory.Create<InputEventArgs>(this, (InputEventArgs e) => _typed = e.Value));
            content.AddComponentParameter(71, "Width", "280px");
            content.AddComponentParameter(72, "Value", _typed);
            content.AddComponentParameter(73, "ValueChanged",
                EventCallback.Factory.Create<string>(this, (string value) => _typed = value));
            content.AddComponentParameter(74, "ValueExpression",
                (System.Linq.Expressions.Expression<Func<string>>)(() => _typed!));
            content.CloseComponent();
            content.CloseElement();
        }
    }

    void RenderFooter(RenderTreeBuilder footer)
    {
        footer.OpenComponent<SfButton>(76);
        footer.AddComponentParameter(77, "CssClass", "e-danger");
        footer.AddComponentParameter(78, "IconCss", Cancels ? "e-icons e-close" : "e-icons e-trash");
        // Confirmed needs at least one deletable document. In cancel mode it then needs a
        // non-blank reason. Otherwise the trimmed text must equal the single document's number,
        // ignoring case, or, for several documents, the deletable count in invariant digits.
        footer.AddComponentParameter(79, "Disabled", !Confirmed || _busy);
        footer.AddComponentParameter(80, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
        footer.AddAttribute(81, "ChildContent", (RenderFragment)(b =>
            b.AddContent(82, L[Cancels ? "DeleteDialog.CancelAction" : "Common.Delete"].Value)));
        footer.CloseComponent();
        footer.AddMarkupContent(83, "\n            ");
        footer.OpenComponent<SfButton>(84);
        footer.AddComponentParameter(85, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _open = false));
        footer.AddAttribute(86, "ChildContent", (RenderFragment)(b =>
            b.AddContent(87, L["Common.Cancel"].Value)));
        footer.CloseComponent();
    }

    /// <summary>Открывает диалог для выбранных строк.</summary>
    public async Task OpenAsync(IReadOnlyList<Guid> ids)
    {
        var previews = new List<DeletePreviewDto>();
        // Previews are fetched one at a time into a local list and assigned only after all
        // succeed; if TryAsync returns false, the dialog keeps its previous state.
        if (!await TryAsync(async () =>
        {
            foreach (var id in ids)
                previews.Add(await Api.GetAsync<DeletePreviewDto>($"{Url}/{id}/delete-preview"));
        })) return;
        _previews = previews;
        _typed = null;
        _reason = null;
        _open = true;
        // OpenAsync is public, and a call through a component reference does not rerender this
        // component by itself.
        StateHasChanged();
    }

    async Task DeleteAsync()
    {
        // Setting _busy before the first await lets the render Blazor makes when the handler
        // yields show the button disabled during the requests.
        _busy = true;
        var deleted = 0;
        var notReserved = new List<string>();
        try
        {
            // Deletes run one request at a time, highest Priority first. The first failure stops
            // the loop: documents already deleted are counted, and the rest are not tried.
            foreach (var preview in Deletable.OrderByDescending(p => p.Priority))
            {
                DeleteResultDto? result = null;
                if (!await TryAsync(async () => result = await Api.PostAsync<DeleteResultDto>(
                        $"{Url}/{preview.Id}/delete", new DeleteRequest
                        {
                            Number = preview.Number,
                            Reason = _reason
                        })))
                    break;
                deleted++;
                // NotReserved values from every successful result are joined into one error
                // message after the loop.
                notReserved.AddRange(result!.NotReserved);
            }
        }
        finally
        {
            _busy = false;
        }
        // If nothing was deleted, the dialog stays open with the same previews and inputs.
        if (deleted == 0) return;
        _open = false;
        // The singular or plural message is chosen by the number actually deleted, and the wording
        // follows Cancels.
        Notifier.Success(deleted == 1
            ? L[Key("Done"), Deletable[0].Number].Value
            : L[Key("DoneMany"), deleted].Value);
        if (notReserved.Count > 0)
            Notifier.Error(L["DeleteDialog.NotReserved", string.Join(", ", notReserved)].Value);
        await OnDeleted.InvokeAsync();
    }
}
