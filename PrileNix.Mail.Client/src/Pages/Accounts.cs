/*
 * Blazor page, built by hand in BuildRenderTree, that lists the mail accounts returned by
 * api/mail/accounts, lets the user edit their own signature, and opens a dialog to create, edit,
 * test or delete an account. The ribbon creates personal or company accounts, and the grid's
 * inline actions edit or delete a row. Every dialog field is bound to _model, a
 * SaveMailAccountRequest that Open rebuilds each time. Open also stores a JSON snapshot of _model,
 * so HasChanges can tell the dialog whether anything was edited. SaveAsync sends PUT when an
 * existing account is edited and POST for a new one, then reloads the list. Company accounts also
 * get an access table of users and groups, filled from api/mail/principals the first time a
 * company dialog opens.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Lists;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Grids;
using PrileNix.Mail.Contracts;

namespace PrileNix.Mail.Client.Pages;

/// <summary>Кабинетные ящики и общие ящики компании.</summary>
[Authorize(Policy = "Permission:mail.use")]
[Route("/mail/accounts")]
public class Accounts : PluginComponentBase
{
    /// <summary>
    /// Stays empty until OnInitializedAsync has checked permissions, so the first render shows no
    /// ribbon buttons.
    /// </summary>
    private IReadOnlyList<RibbonAction> _ribbon = [];
    /// <summary>
    /// Built in the constructor rather than as a field initializer, because the lambdas call the
    /// instance methods Open and DeleteAsync, and a field initializer cannot refer to the instance.
    /// </summary>
    private readonly IReadOnlyList<ListAction<MailAccountDto>> _actions;
    private List<MailAccountDto> _accounts = [];
    /// <summary>
    /// Form state that every dialog field reads and writes; Open replaces it with a fresh object
    /// each time the dialog opens.
    /// </summary>
    private SaveMailAccountRequest _model = new();
    /// <summary>
    /// Null while creating an account. It chooses POST or PUT in SaveAsync, adds the id query in
    /// TestAsync, and switches the dialog title from the "new" text to the account name.
    /// </summary>
    private Guid? _editingId;
    /// <summary>
    /// Only selects which login hint is shown; the stored credentials themselves never reach this
    /// page.
    /// </summary>
    private bool _hasCredentials;
    /// <summary>
    /// The current user's own signature, saved on its own endpoint; it is separate from
    /// _model.Signature, which is edited only for company accounts.
    /// </summary>
    private SaveMailSignatureRequest _signature = new();
    private bool _open;
    private bool _testing;
    /// <summary>
    /// Result of the last connection test, shown under the form; Open clears it so an old result
    /// never appears for another account.
    /// </summary>
    private MailConnectionTest? _test;
    /// <summary>
    /// JSON of _model taken when the dialog opens and after each successful save; HasChanges
    /// compares against it.
    /// </summary>
    private string _snapshot = "";
    /// <summary>
    /// Shared data source for both the IMAP and the SMTP security drop-downs.
    /// </summary>
    private List<SelectOption<MailSecurity>> _security = [];
    /// <summary>
    /// Cached for the life of the page: Open fetches it only while the list is still empty.
    /// </summary>
    private List<Principal> _principals = [];
    /// <summary>
    /// Captured from the rendered AppDialog so the Cancel button can ask the dialog to close
    /// through its own change check.
    /// </summary>
    private AppDialog? _dialog;
    /// <summary>
    /// Key of the principal picked in the add-access drop-down; AddAccess resets it to null, which
    /// disables the Add button again.
    /// </summary>
    private string? _principal;
    /// <summary>
    /// Set once at initialization; only users who pass the "mail.accounts.manage" check see the
    /// MailColors section.
    /// </summary>
    private bool _canManage;

    /// <summary>
    /// Edit opens the dialog with the row's own Kind, so a company account reopens with its access
    /// section. Both actions show only for rows where CanEdit is true; order 10 and 900 place edit
    /// before delete, and delete asks for confirmation first.
    /// </summary>
    public Accounts() => _actions =
    [
        SimpleListActions.Action<MailAccountDto>(key: "mail.account.edit", labelKey: "Common.Edit", icon: "e-icons e-edit", run: a => Open(a, a.Kind), placement: ListActionPlacement.Inline, when: a => a.CanEdit, order: 10),
        SimpleListActions.Action<MailAccountDto>(key: "mail.account.delete", labelKey: "Common.Delete", icon: "e-icons e-trash", run: DeleteAsync, color: ActionColor.Danger, confirmKey: "Common.DeleteConfirm", when: a => a.CanEdit, order: 900),
    ];

    /// <summary>
    /// Sequence numbers are fixed by hand, and each render position keeps the same number so that
    /// Blazor's diffing can match elements between renders. The numbers jump from 20 to 53 because
    /// 21–52 are used in BuildColumns.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, (string)L["Mail.Accounts"])));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "app-page-header");
        builder.OpenElement(6, "h1");
        builder.AddContent(7, (string)L["Mail.Accounts"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(8, "\n");
        builder.OpenElement(9, "p");
        builder.AddAttribute(10, "class", "app-message");
        builder.AddContent(11, (string)L["Mail.AccountsHint"]);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\n");

        builder.OpenComponent<SimpleList<MailAccountDto>>(13);
        // LoadAsync assigns a new list rather than changing this one, so the list component
        // receives a new Items reference after each reload.
        builder.AddComponentParameter(14, "Items", (IEnumerable<MailAccountDto>)_accounts);
        builder.AddComponentParameter(15, "OnRefresh", (Func<Task>)LoadAsync);
        builder.AddComponentParameter(16, "Actions", _actions);
        builder.AddComponentParameter(17, "RibbonActions", _ribbon);
        // Rows whose IsActive is false are passed to the list as inactive.
        builder.AddComponentParameter(18, "Inactive", (Func<MailAccountDto, bool>)(a => !a.IsActive));
        builder.AddComponentParameter(19, "SearchText", (Func<MailAccountDto, string>)(a => a.Name + " " + a.Email + " " + a.DisplayName));
        builder.AddAttribute(20, "Columns", (RenderFragment)BuildColumns);
        builder.CloseComponent();
        builder.AddMarkupContent(53, "\n");

        builder.OpenElement(54, "h2");
        builder.AddContent(55, (string)L["Mail.MySignature"]);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n");
        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "app-field");
        builder.OpenComponent<SfTextBox>(59);
        builder.AddComponentParameter(60, "Multiline", true);
        builder.AddComponentParameter(61, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = 4 });
        // The same pattern as @bind-Value: the current value, a setter for ValueChanged, and an
        // expression that names the bound member.
        AddBinding(builder, 62, _signature.Signature, v => _signature.Signature = v, () => _signature.Signature);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(65, "\n");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "app-actions");
        builder.OpenComponent<SfButton>(68);
        builder.AddComponentParameter(69, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSignatureAsync));
        builder.AddAttribute(70, "ChildContent", (RenderFragment)(b => b.AddContent(71, (string)L["Common.Save"])));
        builder.CloseComponent();
        builder.CloseElement();

        // The colour settings only render for users who passed the manage-permission check made in
        // OnInitializedAsync.
        if (_canManage)
        {
            builder.OpenComponent<MailColors>(72);
            builder.CloseComponent();
        }

        builder.OpenComponent<AppDialog>(73);
        builder.AddComponentParameter(74, "Key", "mail.account");
        builder.AddComponentParameter(75, "Width", "760px");
        builder.AddComponentParameter(76, "HasChanges", (Func<bool>)HasChanges);
        // A new account gets a localized title chosen by its kind. An existing one shows
        // _model.Name, so the title follows the name field as the user types.
        builder.AddComponentParameter(77, "Title", _editingId is null
            ? (string)L[_model.Kind == MailAccountKind.Company ? "Mail.NewCompany" : "Mail.NewPersonal"]
            : _model.Name);
        builder.AddComponentParameter(78, "Visible", _open);
        // Keeps _open in step when the dialog closes itself, for example after RequestCloseAsync.
        // Without it, the next render would pass Visible=true again.
        builder.AddComponentParameter(79, "VisibleChanged", EventCallback.Factory.Create<bool>(this, v => _open = v));
        builder.AddAttribute(80, "ChildContent", (RenderFragment)BuildDialogContent);
        // Sequence 347 sits outside the other ranges so the capture has a position of its own.
        builder.AddComponentReferenceCapture(347, value => _dialog = (AppDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Grid columns for the account list; each Field string names a MailAccountDto property, which
    /// the grid uses to sort and filter the column.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GridColumn>(21);
        builder.AddComponentParameter(22, "Field", "Name");
        builder.AddComponentParameter(23, "HeaderText", (string)L["Common.Name"]);
        builder.AddComponentParameter(24, "MinWidth", "200");
        // Grid templates receive the row as object, so each template casts it back to
        // MailAccountDto.
        builder.AddAttribute(25, "Template", (RenderFragment<object>)(context => b =>
        {
            var a = (MailAccountDto)context;
            b.AddContent(26, a.Name);
            // Accounts flagged for notifications get a badge next to their name.
            if (a.ForNotifications)
            {
                b.OpenElement(27, "span");
                b.AddAttribute(28, "class", "app-badge");
                b.AddContent(29, (string)L["Mail.ForNotifications"]);
                b.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(30, "\n");

        builder.OpenComponent<GridColumn>(31);
        builder.AddComponentParameter(32, "Field", "Email");
        builder.AddComponentParameter(33, "HeaderText", (string)L["Mail.Email"]);
        builder.AddComponentParameter(34, "Width", "240");
        builder.CloseComponent();
        builder.AddMarkupContent(35, "\n");

        builder.OpenComponent<GridColumn>(36);
        builder.AddComponentParameter(37, "Field", "Kind");
        builder.AddComponentParameter(38, "HeaderText", (string)L["Mail.Kind"]);
        builder.AddComponentParameter(39, "Width", "140");
        builder.AddAttribute(40, "Template", (RenderFragment<object>)(context => b =>
            b.AddContent(41, (string)L["Enum.MailAccountKind." + ((MailAccountDto)context).Kind])));
        builder.CloseComponent();
        builder.AddMarkupContent(42, "\n");

        builder.OpenComponent<GridColumn>(43);
        builder.AddComponentParameter(44, "Field", "LastSyncAt");
        builder.AddComponentParameter(45, "HeaderText", (string)L["Mail.LastSync"]);
        builder.AddComponentParameter(46, "Width", "220");
        builder.AddAttribute(47, "Template", (RenderFragment<object>)(context => b =>
        {
            var a = (MailAccountDto)context;
            // A null LastSyncAt leaves the cell empty. Otherwise it is converted to local time and
            // formatted with the "g" short date-and-time pattern of the current culture.
            b.AddContent(48, a.LastSyncAt?.ToLocalTime().ToString("g"));
            // Any sync error shows as a short danger badge, and the full message is in its title
            // tooltip.
            if (a.LastError is string error)
            {
                b.OpenElement(49, "span");
                b.AddAttribute(50, "class", "app-badge app-badge-danger");
                b.AddAttribute(51, "title", error);
                b.AddContent(52, (string)L["Mail.SyncError"]);
                b.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the account form. It returns early while the dialog is closed, so no inputs are built
    /// or bound to a stale _model.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        if (!_open)
            return;

        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "app-form-columns");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "app-field");
        // AddLabel uses four sequence numbers (85–88), so the next element starts at 89.
        // AddBinding uses three, as with 91–93 and then 94.
        AddLabel(builder, 85, "Common.Name", required: true);
        builder.AddMarkupContent(89, "\n");
        builder.OpenComponent<SfTextBox>(90);
        AddBinding(builder, 91, _model.Name, v => _model.Name = v, () => _model.Name);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(94, "\n");

        builder.OpenElement(95, "div");
        builder.AddAttribute(96, "class", "app-field");
        AddLabel(builder, 97, "Mail.Email", required: true);
        builder.AddMarkupContent(101, "\n");
        builder.OpenComponent<SfTextBox>(102);
        AddBinding(builder, 103, _model.Email, v => _model.Email = v, () => _model.Email);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n");

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "app-field app-span-2");
        AddLabel(builder, 109, "Mail.DisplayName");
        builder.AddMarkupContent(112, "\n");
        builder.OpenComponent<SfTextBox>(113);
        AddBinding(builder, 114, _model.DisplayName, v => _model.DisplayName = v, () => _model.DisplayName);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(117, "\n");

        // IMAP
        builder.OpenElement(118, "fieldset");
        builder.AddAttribute(119, "class", "app-fieldset");
        builder.OpenElement(120, "legend");
        builder.AddContent(121, (string)L["Mail.Imap"]);
        builder.CloseElement();
        builder.AddMarkupContent(122, "\n");
        builder.OpenElement(123, "div");
        builder.AddAttribute(124, "class", "app-form-columns");

        builder.OpenElement(125, "div");
        builder.AddAttribute(126, "class", "app-field");
        AddLabel(builder, 127, "Mail.Server");
        builder.AddMarkupContent(130, "\n");
        builder.OpenComponent<SfTextBox>(131);
        // The placeholder is only an example host name shown in the empty field.
        builder.AddComponentParameter(132, "Placeholder", "imap.example.com");
        AddBinding(builder, 133, _model.ImapHost, v => _model.ImapHost = v, () => _model.ImapHost);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n");

        builder.OpenElement(137, "div");
        builder.AddAttribute(138, "class", "app-field");
        AddLabel(builder, 139, "Mail.Port");
        builder.AddMarkupContent(142, "\n");
        // An integer box with format "0", so a port such as 993 shows without grouping separators;
        // the spin buttons are hidden.
        builder.OpenComponent<SfNumericTextBox<int>>(143);
        builder.AddComponentParameter(144, "Format", "0");
        builder.AddComponentParameter(145, "ShowSpinButton", false);
        AddBinding(builder, 146, _model.ImapPort, v => _model.ImapPort = v, () => _model.ImapPort);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n");

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "app-field");
        AddLabel(builder, 152, "Mail.Security");
        builder.AddMarkupContent(155, "\n");
        // Value and Text in DropDownListFieldSettings map to the SelectOption members, so the list
        // shows localized text but binds the MailSecurity value.
        builder.OpenComponent<SfDropDownList<MailSecurity, SelectOption<MailSecurity>>>(156);
        builder.AddComponentParameter(157, "DataSource", (IEnumerable<SelectOption<MailSecurity>>)_security);
        AddBinding(builder, 158, _model.ImapSecurity, v => _model.ImapSecurity = v, () => _model.ImapSecurity);
        builder.AddAttribute(161, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(162);
            b.AddComponentParameter(163, "Value", "Value");
            b.AddComponentParameter(164, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(165, "\n");

        // SMTP
        builder.OpenElement(166, "fieldset");
        builder.AddAttribute(167, "class", "app-fieldset");
        builder.OpenElement(168, "legend");
        builder.AddContent(169, (string)L["Mail.Smtp"]);
        builder.CloseElement();
        builder.AddMarkupContent(170, "\n");
        builder.OpenElement(171, "div");
        builder.AddAttribute(172, "class", "app-form-columns");

        builder.OpenElement(173, "div");
        builder.AddAttribute(174, "class", "app-field");
        AddLabel(builder, 175, "Mail.Server");
        builder.AddMarkupContent(178, "\n");
        builder.OpenComponent<SfTextBox>(179);
        builder.AddComponentParameter(180, "Placeholder", "smtp.example.com");
        AddBinding(builder, 181, _model.SmtpHost, v => _model.SmtpHost = v, () => _model.SmtpHost);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(184, "\n");

        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "class", "app-field");
        AddLabel(builder, 187, "Mail.Port");
        builder.AddMarkupContent(190, "\n");
        builder.OpenComponent<SfNumericTextBox<int>>(191);
        builder.AddComponentParameter(192, "Format", "0");
        builder.AddComponentParameter(193, "ShowSpinButton", false);
        AddBinding(builder, 194, _model.SmtpPort, v => _model.SmtpPort = v, () => _model.SmtpPort);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(197, "\n");

        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "app-field");
        AddLabel(builder, 200, "Mail.Security");
        builder.AddMarkupContent(203, "\n");
        builder.OpenComponent<SfDropDownList<MailSecurity, SelectOption<MailSecurity>>>(204);
        builder.AddComponentParameter(205, "DataSource", (IEnumerable<SelectOption<MailSecurity>>)_security);
        AddBinding(builder, 206, _model.SmtpSecurity, v => _model.SmtpSecurity = v, () => _model.SmtpSecurity);
        builder.AddAttribute(209, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<DropDownListFieldSettings>(210);
            b.AddComponentParameter(211, "Value", "Value");
            b.AddComponentParameter(212, "Text", "Text");
            b.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(213, "\n");

        // Login
        builder.OpenElement(214, "fieldset");
        builder.AddAttribute(215, "class", "app-fieldset");
        builder.OpenElement(216, "legend");
        builder.AddContent(217, (string)L["Mail.Login"]);
        builder.CloseElement();
        builder.AddMarkupContent(218, "\n");
        builder.OpenElement(219, "p");
        builder.AddAttribute(220, "class", "app-message");
        // For an account that already has stored credentials, a different hint is shown above the
        // login fields.
        builder.AddContent(221, (string)L[_hasCredentials ? "Mail.LoginStored" : "Mail.LoginHint"]);
        builder.CloseElement();
        builder.AddMarkupContent(222, "\n");
        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "app-form-columns");

        builder.OpenElement(225, "div");
        builder.AddAttribute(226, "class", "app-field");
        AddLabel(builder, 227, "Mail.UserName");
        builder.AddMarkupContent(230, "\n");
        builder.OpenComponent<SfTextBox>(231);
        // Autocomplete is turned off on the login fields, so the browser does not fill them with
        // the page user's own login.
        builder.AddComponentParameter(232, "Autocomplete", AutoComplete.Off);
        AddBinding(builder, 233, _model.UserName, v => _model.UserName = v, () => _model.UserName);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(236, "\n");

        builder.OpenElement(237, "div");
        builder.AddAttribute(238, "class", "app-field");
        AddLabel(builder, 239, "Mail.Password");
        builder.AddMarkupContent(242, "\n");
        builder.OpenComponent<SfTextBox>(243);
        // Password starts at its default in Open, because it is never copied from the DTO.
        builder.AddComponentParameter(244, "Type", InputType.Password);
        builder.AddComponentParameter(245, "Autocomplete", AutoComplete.Off);
        AddBinding(builder, 246, _model.Password, v => _model.Password = v, () => _model.Password);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // The access table, company signature and notification flag exist only for company
        // accounts.
        if (_model.Kind == MailAccountKind.Company)
        {
            builder.OpenElement(249, "fieldset");
            builder.AddAttribute(250, "class", "app-fieldset");
            builder.OpenElement(251, "legend");
            builder.AddContent(252, (string)L["Mail.Access"]);
            builder.CloseElement();
            builder.AddMarkupContent(253, "\n");
            builder.OpenElement(254, "table");
            builder.AddAttribute(255, "class", "app-lines");
            builder.OpenElement(256, "tbody");
            // foreach gives each row its own access variable, so each row's checkbox and remove
            // button act on that row's entry.
            foreach (var access in _model.Access)
            {
                builder.OpenElement(257, "tr");
                builder.OpenElement(258, "td");
                builder.AddContent(259, access.Name);
                builder.CloseElement();
                builder.AddMarkupContent(260, "\n");
                builder.OpenElement(261, "td");
                builder.OpenComponent<SfCheckBox<bool>>(262);
                builder.AddComponentParameter(263, "Label", (string)L["Mail.CanSend"]);
                builder.AddComponentParameter(264, "Checked", access.CanSend);
                // The entry is replaced rather than changed in place; see SetSend.
                builder.AddComponentParameter(265, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => SetSend(access, v)));
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(266, "\n");
                builder.OpenElement(267, "td");
                builder.OpenComponent<SfButton>(268);
                builder.AddComponentParameter(269, "CssClass", "e-small e-flat");
                // List.Remove compares records by value and removes the first equal entry; the
                // re-render then drops the row.
                builder.AddComponentParameter(270, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _model.Access.Remove(access); }));
                builder.AddAttribute(271, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(272, "✕")));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(273, "\n");

            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "app-toolbar");
            // Binds the principal's Key string; Name is the text shown and filtered on.
            builder.OpenComponent<SfDropDownList<string, Principal>>(276);
            builder.AddComponentParameter(277, "DataSource", (IEnumerable<Principal>)_principals);
            builder.AddComponentParameter(278, "Placeholder", (string)L["Mail.AddAccess"]);
            builder.AddComponentParameter(279, "AllowFiltering", true);
            AddBinding(builder, 280, _principal, v => _principal = v, () => _principal);
            builder.AddAttribute(283, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<DropDownListFieldSettings>(284);
                b.AddComponentParameter(285, "Value", "Key");
                b.AddComponentParameter(286, "Text", "Name");
                b.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(287, "\n");
            builder.OpenComponent<SfButton>(288);
            builder.AddComponentParameter(289, "CssClass", "e-small");
            // Add stays disabled until a principal is chosen, and it is disabled again once
            // AddAccess clears the choice.
            builder.AddComponentParameter(290, "Disabled", _principal is null);
            builder.AddComponentParameter(291, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAccess));
            builder.AddAttribute(292, "ChildContent", (RenderFragment)(b => b.AddContent(293, (string)L["Common.Add"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(294, "\n");

            builder.OpenElement(295, "div");
            builder.AddAttribute(296, "class", "app-field");
            AddLabel(builder, 297, "Mail.CompanySignature");
            builder.AddMarkupContent(300, "\n");
            builder.OpenComponent<SfTextBox>(301);
            builder.AddComponentParameter(302, "Multiline", true);
            builder.AddComponentParameter(303, "HtmlAttributes", new Dictionary<string, object> { ["rows"] = 4 });
            AddBinding(builder, 304, _model.Signature, v => _model.Signature = v, () => _model.Signature);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(307, "\n");

            builder.OpenElement(308, "div");
            builder.AddAttribute(309, "class", "app-field");
            builder.OpenComponent<SfCheckBox<bool>>(310);
            builder.AddComponentParameter(311, "Label", (string)L["Mail.ForNotificationsLabel"]);
            builder.AddComponentParameter(312, "Checked", _model.ForNotifications);
            builder.AddComponentParameter(313, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _model.ForNotifications = v));
            // CheckedExpression identifies the bound member, as ValueExpression does in
            // AddBinding.
            builder.AddComponentParameter(314, "CheckedExpression", (Expression<Func<bool>>)(() => _model.ForNotifications));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(315, "div");
        builder.AddAttribute(316, "class", "app-field");
        builder.OpenComponent<SfCheckBox<bool>>(317);
        builder.AddComponentParameter(318, "Label", (string)L["Common.Active"]);
        builder.AddComponentParameter(319, "Checked", _model.IsActive);
        builder.AddComponentParameter(320, "CheckedChanged", EventCallback.Factory.Create<bool>(this, v => _model.IsActive = v));
        builder.AddComponentParameter(321, "CheckedExpression", (Expression<Func<bool>>)(() => _model.IsActive));
        builder.CloseComponent();
        builder.CloseElement();

        // Shows the last test result. For example, with Imap true and Smtp false with SmtpError
        // "Auth failed", the text is "IMAP: OK · SMTP: Auth failed" with class app-error. A failed
        // side with no message shows "—".
        if (_test is { } test)
        {
            builder.OpenElement(322, "p");
            builder.AddAttribute(323, "class", test.ImapError is null && test.SmtpError is null ? "app-message" : "app-error");
            builder.AddMarkupContent(324, "\nIMAP: ");
            builder.AddContent(325, test.Imap ? "OK" : test.ImapError ?? "—");
            builder.AddMarkupContent(326, " · SMTP: ");
            builder.AddContent(327, test.Smtp ? "OK" : test.SmtpError ?? "—");
            builder.CloseElement();
        }

        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "class", "app-actions");
        builder.OpenComponent<SfButton>(330);
        builder.AddComponentParameter(331, "CssClass", "e-primary");
        builder.AddComponentParameter(332, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddAttribute(333, "ChildContent", (RenderFragment)(b => b.AddContent(334, (string)L["Common.Save"])));
        builder.CloseComponent();
        builder.AddMarkupContent(335, "\n");
        builder.OpenComponent<SfButton>(336);
        // Disabled while a test is running, and the caption changes to the "testing" text.
        builder.AddComponentParameter(337, "Disabled", _testing);
        builder.AddComponentParameter(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
        builder.AddAttribute(339, "ChildContent", (RenderFragment)(b => b.AddContent(340, (string)L[_testing ? "Mail.Testing" : "Mail.Test"])));
        builder.CloseComponent();
        builder.AddMarkupContent(341, "\n");
        builder.OpenComponent<SfButton>(342);
        builder.AddComponentParameter(343, "type", "button");
        // Cancel goes through the dialog instead of setting _open directly, so the dialog can
        // check HasChanges before closing. The reference was captured when the dialog first
        // rendered.
        builder.AddComponentParameter(344, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialog!.RequestCloseAsync()));
        builder.AddAttribute(345, "ChildContent", (RenderFragment)(b => b.AddContent(346, (string)L["Common.Cancel"])));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Uses four sequence numbers, from sequence to sequence+3, and the third and fourth are used
    /// only for the required marker. For example, 85 uses 85–88, and the caller continues at 89.
    /// </summary>
    private void AddLabel(RenderTreeBuilder builder, int sequence, string key, bool required = false)
    {
        builder.OpenElement(sequence, "label");
        builder.AddAttribute(sequence + 1, "class", "app-label");
        builder.AddContent(sequence + 2, (string)L[key]);
        if (required)
            builder.AddContent(sequence + 3, " *");
        builder.CloseElement();
    }

    /// <summary>
    /// Adds the three parameters of a two-way binding using sequence to sequence+2. For example, 91
    /// uses 91, 92 and 93, so the caller continues at 94. The setter updates the page field, and
    /// Blazor re-renders this component after the event.
    /// </summary>
    private void AddBinding<T>(RenderTreeBuilder builder, int sequence, T value, Action<T> setter, Expression<Func<T>> expression)
    {
        builder.AddComponentParameter(sequence, "Value", value);
        builder.AddComponentParameter(sequence + 1, "ValueChanged", EventCallback.Factory.Create<T>(this, setter));
        builder.AddComponentParameter(sequence + 2, "ValueExpression", expression);
    }

    /// <summary>
    /// The permission check comes first because the ribbon and the MailColors section both depend
    /// on it. Accounts load last, after the signature.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _canManage = await HasPermissionAsync("mail.accounts.manage");
        _ribbon =
        [
            RibbonAction.Create("mail.account.new-personal", "Mail.NewPersonal", () => Open(null, MailAccountKind.Personal)),
            RibbonAction.Create("mail.account.new-company", "Mail.NewCompany", () => Open(null, MailAccountKind.Company), permission: "mail.accounts.manage"),
        ];
        // One option for every MailSecurity value, labelled through the key "Enum.MailSecurity."
        // plus the value name.
        _security = Enum.GetValues<MailSecurity>()
            .Select(s => new SelectOption<MailSecurity>(s, L["Enum.MailSecurity." + s])).ToList();
        await TryAsync(async () => _signature = await Api.GetAsync<SaveMailSignatureRequest>("api/mail/signature"));
        await LoadAsync();
    }

    /// <summary>
    /// Replaces the whole list with the server's response; it is the list's refresh callback and
    /// also runs after save and delete.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
        _accounts = await Api.GetAsync<List<MailAccountDto>>("api/mail/accounts"));

    /// <summary>
    /// Any difference in the serialized model counts as a change, including a typed password, a new
    /// access entry, or a value edited and then set back in a different form.
    /// </summary>
    private bool HasChanges() => JsonSerializer.Serialize(_model) != _snapshot;

    /// <summary>
    /// With no account, it starts a blank request of the given kind. Otherwise it copies the DTO
    /// fields; UserName and Password are not copied and keep their defaults. Access is copied into
    /// a new list, so later edits leave the DTO in the grid untouched.
    /// </summary>
    private async Task Open(MailAccountDto? account, MailAccountKind kind)
    {
        _editingId = account?.Id;
        _hasCredentials = account?.HasCredentials == true;
        _test = null;
        _model = account is null
            ? new SaveMailAccountRequest { Kind = kind }
            : new SaveMailAccountRequest
            {
                Kind = account.Kind, Name = account.Name, Email = account.Email,
                DisplayName = account.DisplayName,
                ImapHost = account.ImapHost, ImapPort = account.ImapPort,
                ImapSecurity = account.ImapSecurity, SmtpHost = account.SmtpHost,
                SmtpPort = account.SmtpPort, SmtpSecurity = account.SmtpSecurity,
                Signature = account.Signature, IsActive = account.IsActive,
                ForNotifications = account.ForNotifications,
                Access = [.. account.Access],
            };
        // Principals are needed only for company accounts and are fetched once; later company
        // dialogs reuse the cached list.
        if (kind == MailAccountKind.Company && _principals.Count == 0)
            await TryAsync(async () => _principals =
                await Api.GetAsync<List<Principal>>("api/mail/principals"));
        // The snapshot is taken after the model is complete, so a freshly opened dialog reports no
        // changes.
        _snapshot = JsonSerializer.Serialize(_model);
        _open = true;
        // Requests a re-render so that the dialog appears with the new model.
        StateHasChanged();
    }

    /// <summary>
    /// Keys start with a two-character prefix: "u:" means a user, and any other prefix is taken as
    /// a group. For example "u:&lt;guid&gt;" yields a user entry. Key[2..] strips the prefix before
    /// Guid.Parse.
    /// </summary>
    private void AddAccess()
    {
        var principal = _principals.FirstOrDefault(p => p.Key == _principal);
        if (principal is null)
            return;
        var id = Guid.Parse(principal.Key[2..]);
        // New entries get CanSend set to true.
        var access = principal.Key.StartsWith("u:")
            ? new MailAccountAccessDto(id, null, principal.Name, true)
            : new MailAccountAccessDto(null, id, principal.Name, true);
        // An entry with the same user and group ids is not added twice; only the drop-down
        // selection is cleared.
        if (!_model.Access.Any(a => a.UserId == access.UserId && a.GroupId == access.GroupId))
            _model.Access.Add(access);
        _principal = null;
    }

    /// <summary>
    /// The access entry is a record and is replaced by a copy made with a with-expression. IndexOf
    /// finds it by value equality, and the copy goes back in the same position so the row order
    /// stays the same.
    /// </summary>
    private void SetSend(MailAccountAccessDto access, bool value)
    {
        var index = _model.Access.IndexOf(access);
        _model.Access[index] = access with { CanSend = value };
    }

    /// <summary>
    /// On success the snapshot is refreshed before closing, so the dialog sees no unsaved changes,
    /// and the list is reloaded. On failure the dialog stays open with the user's edits.
    /// </summary>
    private async Task SaveAsync()
    {
        var saved = _editingId is Guid id
            ? await TryAsync(() => Api.PutAsync($"api/mail/accounts/{id}", _model), "Common.Saved")
            : await TryAsync(() => Api.PostAsync<PrileNix.Contracts.Api.CreatedResponse>("api/mail/accounts", _model), "Common.Saved");
        if (saved)
        {
            _snapshot = JsonSerializer.Serialize(_model);
            _open = false;
            await LoadAsync();
        }
    }

    /// <summary>
    /// Posts the current, unsaved form to the test endpoint and adds the id as a query value when
    /// an existing account is edited. The finally block clears _testing even if the call throws, so
    /// the Test button cannot stay disabled.
    /// </summary>
    private async Task TestAsync()
    {
        _testing = true;
        try
        {
            var url = _editingId is Guid id ? $"api/mail/accounts/test?id={id}" : "api/mail/accounts/test";
            await TryAsync(async () => _test = await Api.PostAsync<MailConnectionTest>(url, _model));
        }
        finally
        {
            _testing = false;
        }
    }

    /// <summary>
    /// The list is reloaded only when the delete reports success; confirmation was already asked by
    /// the delete action.
    /// </summary>
    private async Task DeleteAsync(MailAccountDto account)
    {
        if (await TryAsync(() => Api.DeleteAsync($"api/mail/accounts/{account.Id}"), "Common.Deleted"))
            await LoadAsync();
    }

    /// <summary>
    /// Saves only the personal signature; it is independent of the dialog and of _model.
    /// </summary>
    private Task SaveSignatureAsync() =>
        TryAsync(() => Api.PutAsync("api/mail/signature", _signature), "Common.Saved");

    /// <summary>
    /// An entry in the add-access drop-down. Key carries the "u:" user prefix or another
    /// two-character prefix before the id, as AddAccess parses it, and Name is the text shown.
    /// </summary>
    private sealed record Principal(string Key, string Name);
}
