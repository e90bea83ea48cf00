/*
 * Admin page for editing company settings, managing bank accounts in a modal dialog, and uploading
 * or removing a logo, with all markup built by hand in BuildRenderTree. LoadAsync fetches the
 * settings, the account list and, when the settings report a logo, the logo bytes, which it turns
 * into a data URL for the preview. It runs on initialization and again after every successful
 * save, delete or logo change, so the page always shows what the server returned rather than local
 * edits. Edit fills _account, _accountId and _editingDefault and opens the dialog;
 * SaveAccountAsync then uses _accountId to choose between PUT and POST. Each request goes through
 * the base class's TryAsync, whose boolean result decides whether follow-up steps run.
 */
namespace PrileNix.Client.Pages.Admin;

using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Printing;

/// <summary>
/// Company settings and bank accounts.
/// </summary>
[Authorize(Policy = "Permission:core.company.manage")]
[Route("/admin/company")]
public class Company : PluginComponentBase
{
    /// <summary>
    /// Maximum logo size in bytes (512 KB).
    /// </summary>
    private const int MaxLogoBytes = 512 * 1024;

    /// <summary>
    /// Shared company branding state.
    /// </summary>
    [Inject]
    private Client.Services.CompanyBranding Branding { get; set; } = null!;

    /// <summary>
    /// Company settings being edited.
    /// </summary>
    private CompanySettingsDto _model = new();

    /// <summary>
    /// Bank accounts of the company.
    /// </summary>
    private List<BankAccountDto> _accounts = [];

    /// <summary>
    /// Bank account being edited.
    /// </summary>
    private SaveBankAccountRequest _account = new();

    /// <summary>
    /// Logo data URL for preview.
    /// </summary>
    private string? _logo;

    /// <summary>
    /// Identifier of the bank account being edited; null when adding.
    /// </summary>
    private Guid? _accountId;

    /// <summary>
    /// Indicates whether the account dialog is open.
    /// </summary>
    private bool _accountOpen;

    /// <summary>
    /// Indicates whether the edited account is already the default (disables the default flag).
    /// </summary>
    private bool _editingDefault;

    /// <summary>
    /// Initializes the page.
    /// </summary>
    /// <inheritdoc />
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals because the Blazor diff compares them by source
        // position; computing them or reusing one for a different element would make the renderer
        // match the wrong nodes.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", Text(L["Company.Title"]));
        builder.CloseComponent();

        builder.OpenElement(2, "h1");
        builder.AddContent(3, L["Company.Title"].Value);
        builder.CloseElement();

        builder.OpenElement(4, "p");
        builder.AddAttribute(5, "class", "app-message");
        builder.AddContent(6, L["Company.Hint"].Value);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "app-form-columns app-narrow");
        // Each TextField call gets its own outer sequence and opens a region inside, so its inner
        // numbers 0 to 10 can repeat across calls without clashing; the trailing " *" is only
        // label text, and no validation happens on this page.
        TextField(builder, 9, "app-field app-span-2", L["Company.Name"].Value + " *",
            _model.Name, v => _model.Name = v, () => _model.Name);
        // The localized string is passed directly, using LocalizedString's implicit conversion to
        // string.
        TextField(builder, 10, "app-field app-span-2", L["Company.Street"],
            _model.Street, v => _model.Street = v, () => _model.Street);
        TextField(builder, 11, "app-field", L["Company.PostalCode"],
            _model.PostalCode, v => _model.PostalCode = v, () => _model.PostalCode);
        TextField(builder, 12, "app-field", L["Company.City"],
            _model.City, v => _model.City = v, () => _model.City);
        TextField(builder, 13, "app-field", L["Company.Country"],
            _model.Country, v => _model.Country = v, () => _model.Country);
        TextField(builder, 14, "app-field", L["Company.TaxId"],
            _model.TaxId, v => _model.TaxId = v, () => _model.TaxId);
        TextField(builder, 15, "app-field", L["Company.Email"],
            _model.Email, v => _model.Email = v, () => _model.Email);
        TextField(builder, 16, "app-field", L["Company.Phone"],
            _model.Phone, v => _model.Phone = v, () => _model.Phone);
        TextField(builder, 17, "app-field app-span-2", L["Company.DocumentFooter"],
            _model.DocumentFooter, v => _model.DocumentFooter = v, () => _model.DocumentFooter,
            placeholder: L["Company.DocumentFooterHint"].Value, multiline: true);
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "app-actions");
        // SaveAsync sends the whole _model; bank accounts and the logo are saved through their own
        // requests.
        Button(builder, 20, "e-primary",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync), L["Common.Save"]);
        builder.CloseElement();

        builder.OpenElement(21, "fieldset");
        builder.AddAttribute(22, "class", "app-fieldset app-narrow");
        builder.OpenElement(23, "legend");
        builder.AddContent(24, L["Company.BankAccounts"].Value);
        builder.CloseElement();
        // An empty list shows a hint instead of an empty table.
        if (_accounts.Count == 0)
        {
            builder.OpenElement(25, "p");
            builder.AddAttribute(26, "class", "app-message");
            builder.AddContent(27, L["Company.NoBankAccounts"].Value);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "table");
            builder.AddAttribute(29, "class", "app-lines");
            builder.OpenElement(30, "thead");
            builder.OpenElement(31, "tr");
            builder.OpenElement(32, "th");
            builder.AddContent(33, L["Common.Name"].Value);
            builder.CloseElement();
            builder.OpenElement(34, "th");
            builder.AddContent(35, L["Company.AccountNumber"].Value);
            builder.CloseElement();
            builder.OpenElement(36, "th");
            builder.AddContent(37, L["Company.Currency"].Value);
            builder.CloseElement();
            // The blank header sits above the column of row action buttons.
            builder.AddMarkupContent(38, "<th></th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(39, "tbody");
            // Every row reuses the same sequence numbers and has no key, so rows are diffed by
            // position; each lambda captures that iteration's own account variable, so Edit and
            // Delete act on the clicked row.
            foreach (var account in _accounts)
            {
                builder.OpenElement(40, "tr");

                builder.OpenElement(41, "td");
                builder.AddContent(42, account.Name);
                if (account.IsDefault)
                {
                    builder.OpenElement(43, "span");
                    builder.AddAttribute(44, "class", "app-badge app-badge-success");
                    builder.AddContent(45, L["Company.DefaultAccount"].Value);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(46, "td");
                builder.AddContent(47, account.Number);
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "app-message");
                // The bank name and SWIFT code share one line, separated by a space; a null value
                // renders as nothing.
                builder.AddContent(50, account.BankName);
                builder.AddContent(51, " ");
                builder.AddContent(52, account.Swift);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(53, "td");
                builder.AddContent(54, account.Currency);
                builder.CloseElement();

                builder.OpenElement(55, "td");
                builder.AddAttribute(56, "class", "app-actions");
                Button(builder, 57, "e-small e-flat",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(account)), L["Common.Edit"]);
                // The newline markup adds whitespace between the two buttons, like the spacing
                // markup would have.
                builder.AddMarkupContent(58, "\n");
                Button(builder, 59, "e-small e-flat",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteAccountAsync(account)),
                    L["Common.Delete"]);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "app-toolbar");
        // Passing null puts Edit into add mode.
        Button(builder, 62, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(null)), L["Company.AddBankAccount"]);
        builder.CloseElement();
        builder.CloseElement();

        // The dialog stays in the tree at all times; Visible follows _accountOpen, and
        // VisibleChanged writes back when the dialog closes itself, for example through the close
        // icon.
        builder.OpenComponent<SfDialog>(63);
        builder.AddComponentParameter(64, "IsModal", true);
        builder.AddComponentParameter(65, "Width", "460px");
        builder.AddComponentParameter(66, "ShowCloseIcon", true);
        builder.AddComponentParameter(67, "Visible", _accountOpen);
        builder.AddComponentParameter(68, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, v => _accountOpen = v));
        // AccountForm and AccountFooter are converted from method groups to RenderFragments, so
        // they read the current _account on each render of the dialog.
        builder.AddAttribute(69, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(0);
            dialog.AddAttribute(1, "Header", Text(L["Company.BankAccount"]));
            dialog.AddAttribute(2, "Content", (RenderFragment)AccountForm);
            dialog.AddAttribute(3, "FooterTemplate", (RenderFragment)AccountFooter);
            dialog.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenElement(70, "fieldset");
        builder.AddAttribute(71, "class", "app-fieldset app-narrow");
        builder.OpenElement(72, "legend");
        builder.AddContent(73, L["Company.Logo"].Value);
        builder.CloseElement();
        // The preview image appears only after LoadAsync has built a data URL.
        if (_logo != null)
        {
            builder.OpenElement(74, "img");
            builder.AddAttribute(75, "class", "app-logo");
            builder.AddAttribute(76, "src", _logo);
            builder.AddAttribute(77, "alt", L["Company.Logo"].Value);
            builder.CloseElement();
        }
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "app-toolbar");
        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "e-btn app-file-button");
        builder.AddContent(82, L["Lists.Import"].Value);
        builder.AddMarkupContent(83, "\n");
        // Placing InputFile inside the styled label lets a click on the label open the file
        // picker; accept only filters what the picker offers, and UploadAsync uses whatever
        // content type the browser reports.
        builder.OpenComponent<InputFile>(84);
        builder.AddAttribute(85, "accept", "image/png,image/jpeg");
        builder.AddComponentParameter(86, "OnChange",
            EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UploadAsync));
        builder.CloseComponent();
        builder.CloseElement();
        // Removal is offered only while a logo is shown.
        if (_logo != null)
        {
            Button(builder, 87, "e-flat",
                EventCallback.Factory.Create<MouseEventArgs>(this, RemoveLogoAsync), L["Company.RemoveLogo"]);
        }
        builder.CloseElement();
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "app-message");
        builder.AddContent(90, L["Company.LogoHint"].Value);
        builder.CloseElement();
        builder.CloseElement();

        // These two components are rendered without parameters, followed by an extension slot
        // named admin.company.
        builder.OpenComponent<WorkingCalendar>(91);
        builder.CloseComponent();

        builder.OpenComponent<ServiceAccess>(92);
        builder.CloseComponent();

        builder.OpenComponent<ExtensionSlot>(93);
        builder.AddComponentParameter(94, "Name", "admin.company");
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the fields of the bank account dialog.
    /// </summary>
    /// <param name="builder">Render tree builder.</param>
    private void AccountForm(RenderTreeBuilder builder)
    {
        // Name and Number are marked as required in their labels only.
        TextField(builder, 0, "app-field", L["Common.Name"].Value + " *",
            _account.Name, v => _account.Name = v, () => _account.Name,
            placeholder: L["Company.AccountNameHint"].Value);
        TextField(builder, 1, "app-field", L["Company.AccountNumber"].Value + " *",
            _account.Number, v => _account.Number = v, () => _account.Number);
        TextField(builder, 2, "app-field", L["Company.BankName"],
            _account.BankName, v => _account.BankName = v, () => _account.BankName);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-form-columns");
        // The SWIFT label is a literal and is not localized.
        TextField(builder, 5, "app-field", "SWIFT",
            _account.Swift, v => _account.Swift = v, () => _account.Swift);
        TextField(builder, 6, "app-field", L["Company.Currency"],
            _account.Currency, v => _account.Currency = v, () => _account.Currency);
        builder.CloseElement();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "app-field");
        builder.OpenElement(9, "label");
        builder.AddAttribute(10, "class", "app-label");
        builder.AddContent(11, L["Company.Order"].Value);
        builder.CloseElement();
        // The "n0" format shows whole numbers with no decimals; the value is typed as int,
        // matching Order.
        builder.OpenComponent<SfNumericTextBox<int>>(12);
        builder.AddComponentParameter(13, "Format", "n0");
        builder.AddComponentParameter(14, "Value", _account.Order);
        builder.AddComponentParameter(15, "ValueChanged",
            EventCallback.Factory.Create<int>(this, v => _account.Order = v));
        builder.AddComponentParameter(16, "ValueExpression", (Expression<Func<int>>)(() => _account.Order));
        builder.CloseComponent();
        builder.CloseElement();

        // When editing the account that is already the default, the checkbox is disabled so it
        // cannot be cleared here; a new first account starts checked but stays editable.
        builder.OpenComponent<SfCheckBox<bool>>(17);
        builder.AddComponentParameter(18, "Disabled", _editingDefault);
        builder.AddComponentParameter(19, "Label", L["Company.DefaultAccount"].Value);
        builder.AddComponentParameter(20, "Checked", _account.IsDefault);
        builder.AddComponentParameter(21, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, v => _account.IsDefault = v));
        builder.AddComponentParameter(22, "CheckedExpression", (Expression<Func<bool>>)(() => _account.IsDefault));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the buttons of the bank account dialog.
    /// </summary>
    /// <param name="builder">Render tree builder.</param>
    private void AccountFooter(RenderTreeBuilder builder)
    {
        // Cancel only hides the dialog; _account is not reset because Edit rebuilds it the next
        // time the dialog opens.
        Button(builder, 0, "e-primary",
            EventCallback.Factory.Create<MouseEventArgs>(this, SaveAccountAsync), L["Common.Save"]);
        builder.AddMarkupContent(1, "\n");
        Button(builder, 2, null,
            EventCallback.Factory.Create<MouseEventArgs>(this, () => _accountOpen = false), L["Common.Cancel"]);
    }

    /// <summary>
    /// Renders a labelled text box.
    /// </summary>
    private void TextField(
        RenderTreeBuilder builder,
        int sequence,
        string css,
        string label,
        string? value,
        Action<string> setValue,
        Expression<Func<string>> expression,
        string? placeholder = null,
        bool multiline = false)
    {
        // The region gives the helper its own sequence space, so callers only have to supply one
        // unique number per call.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", css);
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "app-label");
        builder.AddContent(4, label);
        builder.CloseElement();
        builder.OpenComponent<SfTextBox>(5);
        // Multiline and Placeholder are added only on request; the skipped sequence numbers are
        // fine because sequences only need to keep increasing.
        if (multiline)
        {
            builder.AddComponentParameter(6, "Multiline", true);
        }
        if (placeholder is not null)
        {
            builder.AddComponentParameter(7, "Placeholder", placeholder);
        }
        // Value, ValueChanged and ValueExpression form the standard Blazor two-way binding trio;
        // the expression identifies the bound field for form and validation infrastructure.
        builder.AddComponentParameter(8, "Value", value);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddComponentParameter(10, "ValueExpression", expression);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a button with a text caption.
    /// </summary>
    private static void Button(
        RenderTreeBuilder builder,
        int sequence,
        string? css,
        EventCallback<MouseEventArgs> onClick,
        string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SfButton>(0);
        // A null css leaves CssClass unset, so the button keeps its default styling.
        if (css is not null)
        {
            builder.AddComponentParameter(1, "CssClass", css);
        }
        builder.AddComponentParameter(2, "OnClick", onClick);
        builder.AddAttribute(3, "ChildContent", Text(text));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Creates a fragment that renders plain text.
    /// </summary>
    private static RenderFragment Text(string text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Opens the account dialog for adding or editing.
    /// </summary>
    /// <param name="account">Bank account to edit or null for a new one.</param>
    private void Edit(BankAccountDto? account)
    {
        // A null id marks the dialog as adding, which later makes SaveAccountAsync POST instead of
        // PUT.
        _accountId = account?.Id;
        // _editingDefault is true only for an existing account that is already the default.
        _editingDefault = account?.IsDefault ?? false;
        // A new account gets Order one higher than the current maximum, for example orders 0 and 3
        // give 4, or 0 when the list is empty, and becomes the default only when it is the first
        // account. An existing account is copied into a new request, so dialog edits leave the
        // listed DTO untouched until the next reload.
        _account = account is null
            ? new SaveBankAccountRequest
              {
                  Order = _accounts.Count == 0 ? 0 : _accounts.Max(a => a.Order) + 1,
                  IsDefault = _accounts.Count == 0
              }
            : new SaveBankAccountRequest
              {
                  Name = account.Name,
                  Number = account.Number,
                  BankName = account.BankName,
                  Swift = account.Swift,
                  Currency = account.Currency,
                  IsDefault = account.IsDefault,
                  Order = account.Order
              };
        // The dialog opens only after all fields are set, so its first render shows the prepared
        // values.
        _accountOpen = true;
    }

    /// <summary>
    /// Saves the bank account being edited.
    /// </summary>
    private async Task SaveAccountAsync()
    {
        // The pattern match succeeds only when _accountId has a value, giving the id for the PUT
        // path.
        if (await TryAsync(() => _accountId is Guid id
            ? Api.PutAsync($"api/admin/company/bank-accounts/{id}", _account)
            : Api.PostAsync("api/admin/company/bank-accounts", _account), "Common.Saved"))
        {
            // The dialog closes and the list reloads only on success; on failure the dialog stays
            // open with the user's input intact.
            _accountOpen = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Deletes a bank account.
    /// </summary>
    /// <param name="account">Bank account to delete.</param>
    private async Task DeleteAccountAsync(BankAccountDto account)
    {
        // The account is removed by its Id, and the list reloads only when TryAsync reports
        // success.
        if (await TryAsync(
            () => Api.DeleteAsync($"api/admin/company/bank-accounts/{account.Id}"),
            "Common.Deleted"))
        {
            await LoadAsync();
        }
    }

    /// <summary>
    /// Loads the company data.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        // The requests run one after another; settings come first because their HasLogo flag
        // decides whether the logo request is made at all.
        _model = await Api.GetAsync<CompanySettingsDto>("api/admin/company");
        _accounts = await Api.GetAsync<List<BankAccountDto>>("api/admin/company/bank-accounts");
        // The preview URL uses the generic "image" type because the response gives only raw bytes;
        // without a logo, _logo becomes null and the preview and remove button disappear.
        _logo = _model.HasLogo
            ? "data:image;base64," + Convert.ToBase64String(
                await Api.GetBytesAsync("api/admin/company/logo"))
            : null;
    });

    /// <summary>
    /// Saves the company settings.
    /// </summary>
    private Task SaveAsync() => TryAsync(
        () => Api.PutAsync("api/admin/company", _model),
        "Common.Saved");

    /// <summary>
    /// Uploads the company logo.
    /// </summary>
    /// <param name="args">File selected in the picker.</param>
    private async Task UploadAsync(InputFileChangeEventArgs args)
    {
        // The size is checked before anything is read, so a 600,000-byte file exceeds 524,288 and
        // is rejected with an error and no request.
        if (args.File.Size > MaxLogoBytes)
        {
            Notifier.Error(L["Error.company_logo_invalid"]);
            return;
        }

        using var memory = new MemoryStream();
        // OpenReadStream is given the same limit as its maximum allowed size, and the using block
        // disposes the browser stream before the buffer is read.
        await using (var stream = args.File.OpenReadStream(MaxLogoBytes))
        {
            await stream.CopyToAsync(memory);
        }

        // The data URL carries the browser-reported type, for example "data:image/png;base64,"
        // followed by the encoded bytes.
        var dataUrl = $"data:{args.File.ContentType};base64," +
                      Convert.ToBase64String(memory.ToArray());
        // On success the page reloads first, so the new preview comes from the server, and then
        // the shared branding state is refreshed.
        if (await TryAsync(
            () => Api.PutAsync("api/admin/company/logo", new UploadLogoRequest(dataUrl)),
            "Common.Saved"))
        {
            await LoadAsync();
            await Branding.RefreshAsync();
        }
    }

    /// <summary>
    /// Removes the company logo.
    /// </summary>
    private async Task RemoveLogoAsync()
    {
        // Removal sends the same request as an upload, with an empty string in place of a data
        // URL, and then reloads and refreshes branding in the same order as UploadAsync.
        if (await TryAsync(
            () => Api.PutAsync("api/admin/company/logo", new UploadLogoRequest("")),
            "Common.Saved"))
        {
            await LoadAsync();
            await Branding.RefreshAsync();
        }
    }
}
