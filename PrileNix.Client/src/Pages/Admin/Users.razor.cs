/*
 * Runs an admin page that lists user accounts in a grid and edits them in a modal dialog.
 * LoadAsync fills the user, role and group lists, and BuildRenderTree draws them with a filter for
 * accounts lacking names. Open copies one user, or defaults for a new account, into the private
 * form fields and shows the dialog; BuildDialogContent binds controls to those fields. SaveAsync,
 * ResetTwoFactorAsync and SetPasswordAsync send the fields to the API, and the first two close the
 * dialog and reload on success. Whether _editing is null decides create or edit mode throughout
 * rendering and saving.
 */
using System.Linq.Expressions;
using PrileNix.Contracts.Api;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Lists;
using PrileNix.Contracts.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.Popups;

namespace PrileNix.Client.Pages.Admin;

/// <summary>
/// The route can be reached only by callers who satisfy the named authorization policy.
/// </summary>
[Authorize(Policy = "Permission:core.users.manage")]
[Route("/admin/users")]
public class Users : PluginComponentBase
{
    /// <summary>
    /// Replaced on every LoadAsync. The grid, the missing-name count and SameNumber all read this
    /// full list.
    /// </summary>
    private List<UserAdminDto> _users = new();
    private List<string> _roles = new();
    /// <summary>
    /// Also serves as the lookup table that GroupName uses to turn a user's group ids into names in
    /// the grid.
    /// </summary>
    private List<UserGroupDto> _groups = new();

    /// <summary>
    /// Built once in the constructor, so SimpleList receives the same list instance on every
    /// render.
    /// </summary>
    private readonly IReadOnlyList<ListAction<UserAdminDto>> _actions;

    /// <summary>
    /// In edit mode this holds the loaded values that SaveAsync compares against, and it controls
    /// which dialog sections appear.
    /// </summary>
    private UserAdminDto? _editing; // null = new
    /// <summary>
    /// Used only when creating an account. Open clears it each time.
    /// </summary>
    private string _userName = "";
    private string? _email;
    private string? _firstName;
    private string? _lastName;
    private string? _phone;
    private bool _phoneConfirmed;
    /// <summary>
    /// Initial password for a new account. Open clears it, so it is never carried over from an
    /// earlier dialog.
    /// </summary>
    private string _password = "";
    /// <summary>
    /// Bound to the separate set-password box in edit mode and cleared after a successful
    /// SetPasswordAsync.
    /// </summary>
    private string _newPassword = "";
    private bool _locked;
    /// <summary>
    /// When true, Shown narrows the grid to accounts that UserNames.Missing flags.
    /// </summary>
    private bool _onlyMissingNames;
    /// <summary>
    /// Role names ticked in the dialog. Open replaces it with a fresh set, so toggling never
    /// changes the loaded user's Roles.
    /// </summary>
    private HashSet<string> _selectedRoles = new();
    private bool _twoFactorRequired;
    private bool _dialogOpen;
    /// <summary>
    /// Group ids ticked in the dialog, replaced by Open the same way as _selectedRoles.
    /// </summary>
    private HashSet<Guid> _selectedGroups = new();

    public Users()
    {
        // The single row action opens the dialog in edit mode for the clicked row.
        _actions = [SimpleListActions.Edit<UserAdminDto>("users.edit", u => Open(u))];
    }

    /// <summary>
    /// Recomputed on every access, and so on every render. With the filter off it returns _users
    /// itself rather than a copy.
    /// </summary>
    private List<UserAdminDto> Shown =>
        _onlyMissingNames ? _users.Where(u => UserNames.Missing(u.FirstName, u.LastName)).ToList() : _users;

    /// <summary>Other accounts holding this number — enough to spot a duplicate or a reassigned number.</summary>
    private List<string> SameNumber()
    {
        // Below 9 digits the result is empty, so a partly typed number matches nothing. Other
        // accounts match only when their stored Phone or PendingPhone equals this digit string
        // exactly. For a new account _editing is null, so no account is excluded.
        var digits = UserNames.Digits(_phone);
        return digits.Length < 9
            ? []
            : _users
                .Where(u => u.Id != _editing?.Id && (u.Phone == digits || u.PendingPhone == digits))
                .Select(u => u.UserName)
                .ToList();
    }

    /// <summary>
    /// The render tree is written by hand. Each sequence number is a fixed constant unique within
    /// its builder, so Blazor can match frames between renders; new calls need new unused numbers,
    /// not reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The localized title is cast to string here and below so a plain string is what gets
        // added as content.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, (string)L["Users.Title"])));
        builder.CloseComponent();

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "app-page-header");
        builder.OpenElement(5, "h1");
        builder.AddContent(6, (string)L["Users.Title"]);
        builder.CloseElement();
        builder.CloseElement();

        // Rebuilt on every render. The "new" button calls Open(null), which puts the dialog into
        // create mode.
        IReadOnlyList<RibbonAction> ribbon = [RibbonAction.Create("users.new", "Users.New", () => Open(null))];

        builder.OpenComponent<SimpleList<UserAdminDto>>(7);
        // Receives the filtered view, so the missing-name checkbox changes what the list shows.
        builder.AddComponentParameter(8, "Items", (IEnumerable<UserAdminDto>)Shown);
        // The list's refresh reloads users, roles and groups together.
        builder.AddComponentParameter(9, "OnRefresh", (Func<Task>)LoadAsync);
        // Search text includes the pending phone, so searching a number also finds accounts where
        // that number waits for confirmation.
        builder.AddComponentParameter(10, "SearchText", (Func<UserAdminDto, string>)(u =>
            $"{u.UserName} {u.FirstName} {u.LastName} {u.Email} {u.Phone} {u.PendingPhone}"));
        builder.AddComponentParameter(11, "Actions", _actions);
        // Locked accounts are the ones the list marks as inactive.
        builder.AddComponentParameter(12, "Inactive", (Func<UserAdminDto, bool>)(u => u.Locked));
        builder.AddComponentParameter(13, "RibbonActions", ribbon);
        // The count in the checkbox label is taken from _users, not Shown, so it stays the same
        // whether or not the filter is on.
        builder.AddAttribute(14, "Tools", (RenderFragment)(tools =>
        {
            tools.OpenComponent<SfCheckBox<bool>>(15);
            tools.AddComponentParameter(16, "Label",
                $"{L["Users.MissingNames"]} ({_users.Count(u => UserNames.Missing(u.FirstName, u.LastName))})");
            tools.AddComponentParameter(17, "Checked", _onlyMissingNames);
            // EventCallback.Factory with this re-renders the page after the change, which
            // recomputes Shown.
            tools.AddComponentParameter(18, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => _onlyMissingNames = value));
            tools.AddComponentParameter(19, "CheckedExpression", (Expression<Func<bool>>)(() => _onlyMissingNames));
            tools.CloseComponent();
        }));
        // Field values must match UserAdminDto property names for the grid to bind them. Columns
        // that have only a Template have no Field.
        builder.AddAttribute(20, "Columns", (RenderFragment)(columns =>
        {
            columns.OpenComponent<GridColumn>(21);
            columns.AddComponentParameter(22, "Field", "UserName");
            columns.AddComponentParameter(23, "HeaderText", (string)L["Users.UserName"]);
            columns.AddComponentParameter(24, "Width", "160");
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(25);
            columns.AddComponentParameter(26, "Field", "FirstName");
            columns.AddComponentParameter(27, "HeaderText", (string)L["Users.FirstName"]);
            columns.AddComponentParameter(28, "Width", "130");
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(29);
            columns.AddComponentParameter(30, "Field", "LastName");
            columns.AddComponentParameter(31, "HeaderText", (string)L["Users.LastName"]);
            columns.AddComponentParameter(32, "Width", "150");
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(33);
            columns.AddComponentParameter(34, "Field", "Phone");
            columns.AddComponentParameter(35, "HeaderText", (string)L["Users.Phone"]);
            columns.AddComponentParameter(36, "Width", "170");
            // Shows the formatted phone followed by a check icon if confirmed, or a "?" warning
            // badge if not. A pending number is shown below it with an arrow, even when Phone
            // itself is empty.
            columns.AddAttribute(37, "Template", (RenderFragment<object>)(context => cell =>
            {
                var user = (UserAdminDto)context;
                if (!string.IsNullOrEmpty(user.Phone))
                {
                    cell.OpenElement(38, "span");
                    cell.AddContent(39, UserNames.Phone(user.Phone));
                    cell.CloseElement();
                    if (user.PhoneConfirmed)
                    {
                        cell.OpenElement(40, "span");
                        cell.AddAttribute(41, "class", "e-icons e-check app-message");
                        cell.AddAttribute(42, "title", (string)L["Users.PhoneConfirmed"]);
                        cell.CloseElement();
                    }
                    else
                    {
                        cell.OpenElement(43, "span");
                        cell.AddAttribute(44, "class", "app-badge app-badge-warning");
                        cell.AddAttribute(45, "title", (string)L["Users.PhoneNotConfirmed"]);
                        cell.AddContent(46, "?");
                        cell.CloseElement();
                    }
                }
                // The pattern binds only a non-null PendingPhone. The tooltip and the text both
                // use the formatted number.
                if (user.PendingPhone is { } pending)
                {
                    cell.OpenElement(47, "div");
                    cell.AddAttribute(48, "class", "app-message");
                    cell.AddAttribute(49, "title", (string)L["Users.PendingPhone", UserNames.Phone(pending)]);
                    cell.AddContent(50, "→ ");
                    cell.AddContent(51, UserNames.Phone(pending));
                    cell.CloseElement();
                }
            }));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(52);
            columns.AddComponentParameter(53, "Field", "Email");
            columns.AddComponentParameter(54, "HeaderText", (string)L["Users.Email"]);
            columns.AddComponentParameter(55, "Width", "200");
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(56);
            columns.AddComponentParameter(57, "HeaderText", (string)L["Users.Roles"]);
            // Shows role names joined by commas, in the order the DTO holds them.
            columns.AddAttribute(58, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(59, string.Join(", ", ((UserAdminDto)context).Roles))));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(60);
            columns.AddComponentParameter(61, "HeaderText", (string)L["Users.Groups"]);
            // Each group id is mapped through GroupName, so an id missing from _groups shows as
            // "?".
            columns.AddAttribute(62, "Template", (RenderFragment<object>)(context => cell =>
                cell.AddContent(63, string.Join(", ", ((UserAdminDto)context).GroupIds.Select(GroupName)))));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(64);
            columns.AddComponentParameter(65, "HeaderText", (string)L["Common.Status"]);
            columns.AddComponentParameter(66, "Width", "130");
            // A locked account returns right after the danger badge, so it never also shows the
            // active badge.
            columns.AddAttribute(67, "Template", (RenderFragment<object>)(context => cell =>
            {
                if (((UserAdminDto)context).Locked)
                {
                    cell.OpenElement(68, "span");
                    cell.AddAttribute(69, "class", "app-badge app-badge-danger");
                    cell.AddContent(70, (string)L["Users.Locked"]);
                    cell.CloseElement();
                    return;
                }
                cell.OpenElement(71, "span");
                cell.AddAttribute(72, "class", "app-badge app-badge-success");
                cell.AddContent(73, (string)L["Common.Active"]);
                cell.CloseElement();
            }));
            columns.CloseComponent();

            columns.OpenComponent<GridColumn>(74);
            columns.AddComponentParameter(75, "HeaderText", (string)L["TwoFactor.Short"]);
            columns.AddComponentParameter(76, "Width", "150");
            // Checks run in priority order: enabled, then required by the user flag or by policy,
            // then off. For example, a user with 2FA enabled who is also required to use it shows
            // only "On".
            columns.AddAttribute(77, "Template", (RenderFragment<object>)(context => cell =>
            {
                var user = (UserAdminDto)context;
                if (user.TwoFactorEnabled)
                {
                    cell.OpenElement(78, "span");
                    cell.AddAttribute(79, "class", "app-badge app-badge-success");
                    cell.AddContent(80, (string)L["TwoFactor.On"]);
                    cell.CloseElement();
                    return;
                }
                if (user.TwoFactorRequired || user.TwoFactorRequiredByPolicy)
                {
                    cell.OpenElement(81, "span");
                    cell.AddAttribute(82, "class", "app-badge app-badge-warning");
                    cell.AddContent(83, (string)L["TwoFactor.ToSetUp"]);
                    cell.CloseElement();
                    return;
                }
                cell.OpenElement(84, "span");
                cell.AddAttribute(85, "class", "app-message");
                cell.AddContent(86, (string)L["TwoFactor.Off"]);
                cell.CloseElement();
            }));
            columns.CloseComponent();
        }));
        builder.CloseComponent();

        // Visible follows _dialogOpen. VisibleChanged writes back when the dialog closes itself,
        // for example through the close icon, so the field does not keep a stale true.
        builder.OpenComponent<SfDialog>(87);
        builder.AddComponentParameter(88, "IsModal", true);
        builder.AddComponentParameter(89, "Width", "620px");
        builder.AddComponentParameter(90, "ShowCloseIcon", true);
        builder.AddComponentParameter(91, "Visible", _dialogOpen);
        builder.AddComponentParameter(92, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, value => _dialogOpen = value));
        builder.AddAttribute(93, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogTemplates>(94);
            // Create mode shows the "new" caption; edit mode adds the user name after the edit
            // caption.
            dialog.AddAttribute(95, "Header", (RenderFragment)(header =>
                header.AddContent(96, _editing == null
                    ? (string)L["Users.New"]
                    : (string)L["Users.Edit"] + ": " + _editing.UserName)));
            // The content is built by a separate method, which numbers its own sequence from 0.
            dialog.AddAttribute(97, "Content", (RenderFragment)BuildDialogContent);
            // Save runs SaveAsync, while Cancel only hides the dialog. Values left in the form are
            // discarded because Open resets every field next time.
            dialog.AddAttribute(98, "FooterTemplate", (RenderFragment)(footer =>
            {
                footer.OpenComponent<SfButton>(99);
                footer.AddComponentParameter(100, "CssClass", "e-primary");
                footer.AddComponentParameter(101, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)SaveAsync));
                footer.AddAttribute(102, "ChildContent", (RenderFragment)(b => b.AddContent(103, (string)L["Common.Save"])));
                footer.CloseComponent();

                footer.OpenComponent<SfButton>(104);
                footer.AddComponentParameter(105, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => _dialogOpen = false));
                footer.AddAttribute(106, "ChildContent", (RenderFragment)(b => b.AddContent(107, (string)L["Common.Cancel"])));
                footer.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses its own builder, so its sequence numbers start at 0 and do not clash with
    /// BuildRenderTree. Create mode adds the user-name and initial-password fields. Edit mode
    /// returns late and adds the lock, two-factor, extension and set-password sections.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder content)
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "app-form-columns");

        // The user name can be typed only when creating. Edit mode has no user-name box, and
        // UpdateUserRequest does not send one.
        if (_editing == null)
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "app-field");
            content.OpenElement(4, "label");
            content.AddAttribute(5, "class", "app-label");
            content.AddContent(6, (string)L["Users.UserName"]);
            content.AddContent(7, " *");
            content.CloseElement();
            content.OpenComponent<SfTextBox>(8);
            content.AddComponentParameter(9, "Value", _userName);
            content.AddComponentParameter(10, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _userName = value));
            content.AddComponentParameter(11, "ValueExpression", (Expression<Func<string>>)(() => _userName));
            content.CloseComponent();
            content.CloseElement();
        }

        content.OpenElement(12, "div");
        // In edit mode the e-mail field spans two columns to fill the place left by the absent
        // user-name field.
        content.AddAttribute(13, "class", "app-field " + (_editing == null ? "" : "app-span-2"));
        content.OpenElement(14, "label");
        content.AddAttribute(15, "class", "app-label");
        content.AddContent(16, (string)L["Users.Email"]);
        content.CloseElement();
        content.OpenComponent<SfTextBox>(17);
        content.AddComponentParameter(18, "Value", _email);
        content.AddComponentParameter(19, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _email = value));
        content.AddComponentParameter(20, "ValueExpression", (Expression<Func<string?>>)(() => _email));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(21, "div");
        content.AddAttribute(22, "class", "app-field");
        content.OpenElement(23, "label");
        content.AddAttribute(24, "class", "app-label");
        content.AddContent(25, (string)L["Users.FirstName"]);
        content.AddContent(26, " *");
        content.CloseElement();
        content.OpenComponent<SfTextBox>(27);
        content.AddComponentParameter(28, "Value", _firstName);
        content.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _firstName = value));
        content.AddComponentParameter(30, "ValueExpression", (Expression<Func<string?>>)(() => _firstName));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(31, "div");
        content.AddAttribute(32, "class", "app-field");
        content.OpenElement(33, "label");
        content.AddAttribute(34, "class", "app-label");
        content.AddContent(35, (string)L["Users.LastName"]);
        content.AddContent(36, " *");
        content.CloseElement();
        content.OpenComponent<SfTextBox>(37);
        content.AddComponentParameter(38, "Value", _lastName);
        content.AddComponentParameter(39, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _lastName = value));
        content.AddComponentParameter(40, "ValueExpression", (Expression<Func<string?>>)(() => _lastName));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(41, "div");
        content.AddAttribute(42, "class", "app-field");
        content.OpenElement(43, "label");
        content.AddAttribute(44, "class", "app-label");
        content.AddContent(45, (string)L["Users.Phone"]);
        content.CloseElement();
        content.OpenComponent<SfTextBox>(46);
        // This is an example format shown while the box is empty; it is not a default value.
        content.AddComponentParameter(47, "Placeholder", "+48 600 100 200");
        content.AddComponentParameter(48, "Value", _phone);
        content.AddComponentParameter(49, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _phone = value));
        content.AddComponentParameter(50, "ValueExpression", (Expression<Func<string?>>)(() => _phone));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(51, "div");
        content.AddAttribute(52, "class", "app-field");
        content.AddMarkupContent(53, "<label class=\"app-label\">&nbsp;</label>");
        content.OpenComponent<SfCheckBox<bool>>(54);
        // Disabled while the phone box is empty or whitespace. Disabling leaves _phoneConfirmed
        // with its current value.
        content.AddComponentParameter(55, "Disabled", string.IsNullOrWhiteSpace(_phone));
        content.AddComponentParameter(56, "Label", (string)L["Users.ConfirmPhone"]);
        content.AddComponentParameter(57, "Checked", _phoneConfirmed);
        content.AddComponentParameter(58, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, value => _phoneConfirmed = value));
        content.AddComponentParameter(59, "CheckedExpression", (Expression<Func<bool>>)(() => _phoneConfirmed));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(60, "div");
        content.AddAttribute(61, "class", "app-span-2");
        // Tells the admin that the account has a number waiting for confirmation, the same number
        // Open placed in the phone box.
        if (_editing?.PendingPhone is { } pending)
        {
            content.OpenElement(62, "div");
            content.AddAttribute(63, "class", "app-message");
            content.AddContent(64, (string)L["Users.PendingPhone", UserNames.Phone(pending)]);
            content.CloseElement();
        }
        // Shown only when the loaded user uses SMS for two-factor, so the admin sees that changing
        // the number affects sign-in.
        if (_editing?.SmsTwoFactor ?? false)
        {
            content.OpenElement(65, "div");
            content.AddAttribute(66, "class", "app-message");
            content.AddContent(67, (string)L["Users.PhoneInTwoFactor"]);
            content.CloseElement();
        }
        // Called during rendering, so the duplicate warning is re-evaluated whenever the dialog
        // re-renders after _phone changes.
        var others = SameNumber();
        if (others.Count > 0)
        {
            content.OpenElement(68, "div");
            content.AddAttribute(69, "class", "app-message");
            content.OpenElement(70, "span");
            content.AddAttribute(71, "class", "app-badge app-badge-warning");
            // All matching account names are joined into one warning message.
            content.AddContent(72, (string)L["Users.PhoneOnOtherAccounts", string.Join(", ", others)]);
            content.CloseElement();
            content.CloseElement();
        }
        content.OpenElement(73, "div");
        content.AddAttribute(74, "class", "app-message");
        content.AddContent(75, (string)L["Users.PhoneHint"]);
        content.CloseElement();
        content.CloseElement();

        // The initial password is asked for only in create mode. Existing accounts use the
        // separate set-password section instead.
        if (_editing == null)
        {
            content.OpenElement(76, "div");
            content.AddAttribute(77, "class", "app-field app-span-2");
            content.OpenElement(78, "label");
            content.AddAttribute(79, "class", "app-label");
            content.AddContent(80, (string)L["Users.Password"]);
            content.AddContent(81, " *");
            content.CloseElement();
            content.OpenComponent<SfTextBox>(82);
            content.AddComponentParameter(83, "Type", InputType.Password);
            content.AddComponentParameter(84, "Value", _password);
            content.AddComponentParameter(85, "ValueChanged",
                EventCallback.Factory.Create<string>(this, value => _password = value));
            content.AddComponentParameter(86, "ValueExpression", (Expression<Func<string>>)(() => _password));
            content.CloseComponent();
            content.OpenElement(87, "div");
            content.AddAttribute(88, "class", "app-message");
            content.AddContent(89, (string)L["Users.PasswordHint"]);
            content.CloseElement();
            content.CloseElement();
        }
        content.CloseElement();

        content.OpenElement(90, "fieldset");
        content.AddAttribute(91, "class", "app-fieldset");
        content.OpenElement(92, "legend");
        content.AddContent(93, (string)L["Users.Roles"]);
        content.CloseElement();
        // One checkbox for each role from the server. Roles already held by the user but absent
        // from _roles stay in _selectedRoles and are sent on save.
        foreach (var role in _roles)
        {
            content.OpenElement(94, "div");
            content.OpenComponent<SfCheckBox<bool>>(95);
            content.AddComponentParameter(96, "Checked", _selectedRoles.Contains(role));
            content.AddComponentParameter(97, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, on => Toggle(_selectedRoles, role, on)));
            content.AddComponentParameter(98, "Label", role);
            content.CloseComponent();
            content.CloseElement();
        }
        content.CloseElement();

        content.OpenElement(99, "fieldset");
        content.AddAttribute(100, "class", "app-fieldset");
        content.OpenElement(101, "legend");
        content.AddContent(102, (string)L["Users.Groups"]);
        content.CloseElement();
        // Same pattern as roles, keyed by group id, with the group name as the label.
        foreach (var group in _groups)
        {
            content.OpenElement(103, "div");
            content.OpenComponent<SfCheckBox<bool>>(104);
            content.AddComponentParameter(105, "Checked", _selectedGroups.Contains(group.Id));
            content.AddComponentParameter(106, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, on => Toggle(_selectedGroups, group.Id, on)));
            content.AddComponentParameter(107, "Label", group.Name);
            content.CloseComponent();
            content.CloseElement();
        }
        content.CloseElement();

        // Everything below needs an existing account. Past this point _editing is non-null, which
        // the later dereferences rely on.
        if (_editing == null) return;

        content.OpenElement(108, "div");
        content.AddAttribute(109, "class", "app-field");
        content.OpenComponent<SfCheckBox<bool>>(110);
        content.AddComponentParameter(111, "Label", (string)L["Users.Locked"]);
        content.AddComponentParameter(112, "Checked", _locked);
        content.AddComponentParameter(113, "CheckedChanged",
            EventCallback.Factory.Create<bool>(this, value => _locked = value));
        content.AddComponentParameter(114, "CheckedExpression", (Expression<Func<bool>>)(() => _locked));
        content.CloseComponent();
        content.CloseElement();

        content.OpenElement(115, "fieldset");
        content.AddAttribute(116, "class", "app-fieldset");
        content.OpenElement(117, "legend");
        content.AddContent(118, (string)L["TwoFactor.Title"]);
        content.CloseElement();
        content.OpenElement(119, "p");
        content.AddAttribute(120, "class", "app-message");
        // Reports the loaded two-factor state, not the requirement checkbox.
        content.AddContent(121, (string)(_editing.TwoFactorEnabled ? L["TwoFactor.StatusOn"] : L["TwoFactor.StatusOff"]));
        content.CloseElement();
        // When policy already requires 2FA, no per-user checkbox is shown. _twoFactorRequired then
        // keeps the value from Open, so SaveAsync sends no change for it.
        if (_editing.TwoFactorRequiredByPolicy)
        {
            content.OpenElement(122, "p");
            content.AddAttribute(123, "class", "app-message");
            content.AddContent(124, (string)L["TwoFactor.RequiredByPolicy"]);
            content.CloseElement();
        }
        else
        {
            content.OpenComponent<SfCheckBox<bool>>(125);
            content.AddComponentParameter(126, "Label", (string)L["TwoFactor.RequireForUser"]);
            content.AddComponentParameter(127, "Checked", _twoFactorRequired);
            content.AddComponentParameter(128, "CheckedChanged",
                EventCallback.Factory.Create<bool>(this, value => _twoFactorRequired = value));
            content.AddComponentParameter(129, "CheckedExpression", (Expression<Func<bool>>)(() => _twoFactorRequired));
            content.CloseComponent();
            content.OpenElement(130, "div");
            content.AddAttribute(131, "class", "app-message");
            content.AddContent(132, (string)L["TwoFactor.RequireForUserHint"]);
            content.CloseElement();
        }
        // The reset button appears only when two-factor is enabled for this account.
        if (_editing.TwoFactorEnabled)
        {
            content.OpenComponent<SfButton>(133);
            content.AddComponentParameter(134, "CssClass", "e-small e-danger e-flat");
            content.AddComponentParameter(135, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)ResetTwoFactorAsync));
            content.AddAttribute(136, "ChildContent", (RenderFragment)(b => b.AddContent(137, (string)L["TwoFactor.Reset"])));
            content.CloseComponent();
        }
        content.CloseElement();

        // Lets other components add content for this user through the named slot, passing the
        // user's Id as the UserId parameter.
        content.OpenComponent<ExtensionSlot>(138);
        content.AddComponentParameter(139, "Name", "admin.user");
        content.AddComponentParameter(140, "Parameters",
            (IDictionary<string, object>)new Dictionary<string, object> { ["UserId"] = _editing.Id });
        content.CloseComponent();

        // Setting a password is separate from Save and takes effect at once through
        // SetPasswordAsync. The button stays disabled while the box is empty.
        content.OpenElement(141, "fieldset");
        content.AddAttribute(142, "class", "app-fieldset");
        content.OpenElement(143, "legend");
        content.AddContent(144, (string)L["Users.SetPassword"]);
        content.CloseElement();
        content.OpenElement(145, "div");
        content.AddAttribute(146, "class", "app-toolbar");
        content.OpenComponent<SfTextBox>(147);
        content.AddComponentParameter(148, "Type", InputType.Password);
        content.AddComponentParameter(149, "Placeholder", (string)L["Users.NewPassword"]);
        content.AddComponentParameter(150, "Width", "260px");
        content.AddComponentParameter(151, "Value", _newPassword);
        content.AddComponentParameter(152, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _newPassword = value));
        content.AddComponentParameter(153, "ValueExpression", (Expression<Func<string>>)(() => _newPassword));
        content.CloseComponent();
        content.OpenComponent<SfButton>(154);
        content.AddComponentParameter(155, "Disabled", string.IsNullOrEmpty(_newPassword));
        content.AddComponentParameter(156, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, (Func<Task>)SetPasswordAsync));
        content.AddAttribute(157, "ChildContent", (RenderFragment)(b => b.AddContent(158, (string)L["Users.SetPassword"])));
        content.CloseComponent();
        content.CloseElement();
        content.OpenElement(159, "div");
        content.AddAttribute(160, "class", "app-message");
        content.AddContent(161, (string)L["Users.PasswordHint"]);
        content.CloseElement();
        content.CloseElement();
    }

    /// <summary>
    /// The grid and dialog data come from this first load; until it finishes they render from the
    /// empty initial lists.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// The three requests run one after another inside TryAsync. Each list is replaced as its
    /// response arrives, so an exception in a later request leaves the earlier lists already
    /// updated.
    /// </summary>
    private Task LoadAsync() => TryAsync(async () =>
    {
        _users = await Api.GetAsync<List<UserAdminDto>>("api/admin/users");
        _roles = await Api.GetAsync<List<string>>("api/admin/users/roles");
        _groups = await Api.GetAsync<List<UserGroupDto>>("api/admin/groups");
    });

    /// <summary>
    /// Linear search by id. An id with no match in _groups gives "?".
    /// </summary>
    private string GroupName(Guid id) => _groups.FirstOrDefault(g => g.Id == id)?.Name ?? "?";

    /// <summary>
    /// HashSet Add and Remove do nothing when the value is already present or absent, so repeated
    /// events leave the set unchanged.
    /// </summary>
    private static void Toggle<T>(HashSet<T> set, T value, bool on)
    {
        if (on) set.Add(value); else set.Remove(value);
    }

    /// <summary>
    /// Resets every form field from the given user, or to empty defaults when user is null, then
    /// opens the dialog. Because nothing from an earlier dialog survives, Cancel needs no cleanup
    /// of its own.
    /// </summary>
    private void Open(UserAdminDto? user)
    {
        _editing = user;
        _userName = "";
        _password = "";
        _newPassword = "";
        _email = user?.Email;
        _firstName = user?.FirstName;
        _lastName = user?.LastName;
        // A pending number takes precedence, so the box shows the number awaiting confirmation
        // rather than the confirmed one.
        _phone = UserNames.Phone(user?.PendingPhone ?? user?.Phone);
        // True only for a user whose phone is confirmed, who has no pending number and whose Phone
        // is non-empty. For example, a confirmed Phone plus a PendingPhone gives false, matching
        // the pending number now shown in the box.
        _phoneConfirmed = user is { PhoneConfirmed: true, PendingPhone: null } && !string.IsNullOrEmpty(user.Phone);
        _locked = user?.Locked ?? false;
        _twoFactorRequired = user?.TwoFactorRequired ?? false;
        // ToHashSet copies the lists, so ticking boxes changes nothing on the loaded DTO.
        _selectedRoles = user?.Roles.ToHashSet() ?? new HashSet<string>();
        _selectedGroups = user?.GroupIds.ToHashSet() ?? new HashSet<Guid>();
        _dialogOpen = true;
    }

    /// <summary>
    /// Create mode posts a CreateUserRequest that includes the user name and password. Edit mode
    /// puts an UpdateUserRequest and then, if needed, the two-factor requirement. Both branches
    /// report through TryAsync with the "Common.Saved" key, and its boolean result decides whether
    /// to close and reload.
    /// </summary>
    private async Task SaveAsync()
    {
        var ok = _editing == null
            ? await TryAsync(() => Api.PostAsync<CreatedResponse>("api/admin/users", new CreateUserRequest
            {
                UserName = _userName, FirstName = _firstName, LastName = _lastName,
                Phone = _phone, PhoneConfirmed = _phoneConfirmed,
                Email = _email, Password = _password,
                Roles = _selectedRoles.ToList(), GroupIds = _selectedGroups.ToList()
            }), "Common.Saved")
            : await TryAsync(async () =>
            {
                // The two-factor requirement is not part of this request; it goes to its own
                // endpoint below. Because it runs in the same TryAsync delegate, an exception here
                // keeps the second request from being sent.
                await Api.PutAsync($"api/admin/users/{_editing!.Id}", new UpdateUserRequest
                {
                    Email = _email, FirstName = _firstName, LastName = _lastName,
                    Phone = _phone, PhoneConfirmed = _phoneConfirmed,
                    Roles = _selectedRoles.ToList(), GroupIds = _selectedGroups.ToList(),
                    Locked = _locked
                });
                // The second request is sent only when the checkbox differs from the loaded value.
                // For example, loaded false and still false means one request.
                if (_twoFactorRequired != _editing.TwoFactorRequired)
                    await Api.PutAsync($"api/admin/users/{_editing.Id}/2fa/required",
                        new SetTwoFactorRequiredRequest { Required = _twoFactorRequired });
            }, "Common.Saved");
        // Reloading after a successful save brings the grid up to date with the server, including
        // pending phone and 2FA state.
        if (ok) { _dialogOpen = false; await LoadAsync(); }
    }

    /// <summary>
    /// Only reachable from the edit dialog, where _editing is set. On success the dialog closes and
    /// the reload shows the new two-factor state.
    /// </summary>
    private async Task ResetTwoFactorAsync()
    {
        if (await TryAsync(() => Api.PostAsync($"api/admin/users/{_editing!.Id}/2fa/reset", null), "TwoFactor.ResetDone"))
        { _dialogOpen = false; await LoadAsync(); }
    }

    /// <summary>
    /// On success only the password box is cleared. The dialog stays open and no reload happens,
    /// since nothing in the grid shows the password.
    /// </summary>
    private async Task SetPasswordAsync()
    {
        if (await TryAsync(() => Api.PostAsync($"api/admin/users/{_editing!.Id}/password",
                new SetPasswordRequest(_newPassword)), "Users.PasswordSet"))
            _newPassword = "";
    }
}
