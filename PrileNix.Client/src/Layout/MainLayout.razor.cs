/*
 * Renders the whole application shell by hand: a slide-out sidebar, a main column with banners, a
 * top bar and the routed page body, and global host components placed after the shell. Whether the
 * screen counts as narrow comes from a JavaScript watcher started after the first render. It calls
 * back SetNarrow on width changes and MenuClosed when the menu shuts, through a
 * DotNetObjectReference. Opening and closing the menu also goes through JavaScript, while
 * _menuOpen drives the CSS classes. Service change events trigger re-renders and are removed in
 * Dispose, and after renders a user with missing names is prompted once through the account
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using PrileNix.Client.Services;
using PrileNix.Contracts;
using PrileNix.Contracts.Client;
using PrileNix.Contracts.Licensing;
using PrileNix.Contracts.Users;

namespace PrileNix.Client.Layout;

public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Filled by reference capture when the authorized part of the header renders, so these stay
    /// null until a signed-in render has happened; OnAfterRenderAsync checks _account for null
    /// before using it.
    /// </summary>
    private ChangePasswordDialog _password = null!;
    private AccountDialog _account = null!;
    /// <summary>
    /// Static, so it is shared by every MainLayout instance and outlives a re-created layout;
    /// nothing here resets it, so signing out and in again in the same app run does not prompt a
    /// second time.
    /// </summary>
    private static bool _nameAsked;

    // Máy hẹp: menu trái trượt ra/vào. Máy rộng: menu trái luôn giữ sẵn.
    private bool _narrow;
    /// <summary>
    /// Set to true locally in OpenMenuAsync but cleared only by the JavaScript callback MenuClosed;
    /// CloseMenuAsync does not clear it itself.
    /// </summary>
    private bool _menuOpen;
    /// <summary>
    /// Created on the first render and handed to the JavaScript watcher so it can call SetNarrow
    /// and MenuClosed; released in Dispose.
    /// </summary>
    private DotNetObjectReference<MainLayout>? _self;

    [Inject]
    private IEnumerable<MenuItemDefinition> MenuItems { get; set; } = null!;

    [Inject]
    private IHelp Help { get; set; } = null!;

    [Inject]
    private AppVersion Version { get; set; } = null!;

    [Inject]
    private ApiClient ApiClient { get; set; } = null!;

    [Inject]
    private MenuBadgeService Badges { get; set; } = null!;

    [Inject]
    private OperationsService Operations { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private CompanyBranding Branding { get; set; } = null!;

    [Inject]
    private NavigationManager Navigation { get; set; } = null!;

    [Inject]
    private AuthService Auth { get; set; } = null!;

    [Inject]
    private IThemeService Themes { get; set; } = null!;

    [Inject]
    private ICultureService Culture { get; set; } = null!;

    [Inject]
    private IStringLocalizer L { get; set; } = null!;

    /// <summary>
    /// The host components are emitted after the app-shell div closes, so they sit beside the shell
    /// rather than inside it; sequence numbers are fixed per source position and must stay unique
    /// for diffing to work.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "app-shell");
        BuildSidebar(builder);
        BuildMain(builder);
        builder.CloseElement();
        BuildHosts(builder);
    }

    private void BuildSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        // The backdrop covers the page while the menu is open, and a click on it closes the menu
        // like the close button does.
        builder.AddAttribute(3, "class", _menuOpen ? "app-menu-backdrop app-menu-backdrop-open" : "app-menu-backdrop");
        builder.AddAttribute(4, "aria-hidden", "true");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenuAsync));
        builder.CloseElement();

        builder.OpenElement(7, "aside");
        builder.AddAttribute(8, "id", "app-menu");
        builder.AddAttribute(9, "class", _menuOpen ? "app-sidebar app-sidebar-open" : "app-sidebar");
        builder.AddAttribute(10, "aria-label", L["Menu.Title"].Value);

        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "app-menu-close");
        builder.AddAttribute(14, "title", L["Menu.Close"].Value);
        builder.AddAttribute(15, "aria-label", L["Menu.Close"].Value);
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenuAsync));
        builder.AddMarkupContent(17, "✕");
        builder.CloseElement();

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "app-brand");
        builder.AddContent(21, L["App.Title"].Value);
        // The logo is optional; without it only the localized title text shows.
        var logo = Branding.Logo;
        if (logo is not null)
        {
            builder.OpenElement(22, "img");
            builder.AddAttribute(23, "class", "app-brand-logo");
            builder.AddAttribute(24, "src", logo);
            builder.AddAttribute(25, "alt");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<NavMenu>(27);
        builder.AddComponentParameter(28, "Compact", _narrow);
        builder.AddComponentParameter(29, "Open", _menuOpen);
        builder.CloseComponent();

        // On narrow screens the theme, language, database and account controls live in the
        // sidebar; the !_narrow branches in BuildMain render the same controls in the top bar, so
        // only one set appears at a time.
        if (_narrow)
        {
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "app-sidebar-tools");
            builder.OpenComponent<ThemeSwitcher>(32);
            builder.CloseComponent();
            builder.OpenComponent<LanguageSwitcher>(34);
            builder.CloseComponent();
            builder.OpenComponent<AuthorizeView>(36);
            builder.AddAttribute(37, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
            {
                // Auth.User can be null or have no database, in which case the database label is
                // simply left out.
                var database = Auth.User?.Database;
                if (database is not null)
                {
                    inner.OpenElement(38, "span");
                    inner.AddAttribute(39, "class", "app-database");
                    inner.AddAttribute(40, "title", L["Auth.Database"].Value);
                    inner.AddContent(41, database.Name);
                    inner.CloseElement();
                }

                inner.OpenElement(42, "button");
                inner.AddAttribute(43, "type", "button");
                inner.AddAttribute(44, "class", "app-nav-link app-sidebar-button");
                // Sidebar actions close the menu first, then act, so the dialog or sign-out does
                // not happen behind an open overlay.
                inner.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAccountAsync));
                inner.AddContent(46, L["Account.Title"].Value);
                inner.AddContent(47, " (");
                inner.AddContent(48, context.User.Identity?.Name);
                inner.AddContent(49, ")");
                inner.CloseElement();

                inner.OpenElement(51, "button");
                inner.AddAttribute(52, "type", "button");
                inner.AddAttribute(53, "class", "app-nav-link app-sidebar-button");
                inner.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutFromMenuAsync));
                inner.AddContent(55, L["Auth.SignOut"].Value);
                inner.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The version line is rendered only when a version value is available.
        var version = Version.Value;
        if (version is not null)
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "app-version");
            builder.AddContent(58, L["App.Title"].Value);
            builder.AddContent(59, " ");
            builder.AddContent(60, version);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildMain(RenderTreeBuilder builder)
    {
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "app-main");

        builder.OpenComponent<RequestBar>(64);
        builder.CloseComponent();
        builder.OpenComponent<TrialBanner>(66);
        builder.CloseComponent();
        builder.OpenComponent<TestDatabaseBanner>(68);
        builder.CloseComponent();
        builder.OpenComponent<LicenseBanner>(70);
        builder.CloseComponent();
        builder.OpenComponent<MaintenanceBanner>(72);
        builder.CloseComponent();
        builder.OpenComponent<InsecureBanner>(74);
        builder.CloseComponent();
        builder.OpenComponent<ConnectionOverlay>(76);
        builder.CloseComponent();

        builder.OpenElement(78, "header");
        builder.AddAttribute(79, "class", "app-topbar");

        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "id", "app-menu-button");
        builder.AddAttribute(82, "type", "button");
        builder.AddAttribute(83, "class", "app-menu-button");
        builder.AddAttribute(84, "title", L["Menu.Open"].Value);
        builder.AddAttribute(85, "aria-label", L["Menu.Open"].Value);
        builder.AddAttribute(86, "aria-controls", "app-menu");
        builder.AddAttribute(87, "aria-expanded", _menuOpen ? "true" : "false");
        builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenMenuAsync));
        builder.AddMarkupContent(89, "<span aria-hidden=\"true\">☰</span>");
        // The dot on the menu button shows when any menu item has a badge count above zero;
        // Badges.Changed re-renders the layout so this is re-evaluated.
        if (MenuItems.Any(i => Badges.Count(i.Href) > 0))
        {
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "app-menu-dot");
            builder.AddAttribute(92, "title", L["Menu.HasNew"].Value);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenComponent<AuthorizeView>(94);
        builder.AddAttribute(95, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            inner.OpenComponent<GlobalSearch>(96);
            inner.CloseComponent();
            inner.OpenComponent<ExtensionSlot>(98);
            inner.AddComponentParameter(99, "Name", "layout.header");
            inner.CloseComponent();
            inner.OpenComponent<OperationsPanel>(101);
            inner.CloseComponent();
            inner.OpenComponent<SfButton>(103);
            inner.AddComponentParameter(104, "CssClass", "e-flat app-help-open");
            inner.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Help.Open(null)));
            inner.AddComponentParameter(106, "title", L["Help.Open"]);
            inner.AddComponentParameter(107, "aria-label", L["Help.Open"]);
            inner.AddAttribute(108, "ChildContent", (RenderFragment)(content => content.AddContent(109, "?")));
            inner.CloseComponent();
        }));
        builder.CloseComponent();

        if (!_narrow)
        {
            builder.OpenComponent<ThemeSwitcher>(110);
            builder.CloseComponent();
            builder.OpenComponent<LanguageSwitcher>(112);
            builder.CloseComponent();
        }

        builder.OpenComponent<AuthorizeView>(113);
        builder.AddAttribute(114, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            // Only the wide layout shows these controls here; the dialogs below are rendered in
            // both modes, so the narrow sidebar buttons can still reach _account.
            if (!_narrow)
            {
                var database = Auth.User?.Database;
                if (database is not null)
                {
                    inner.OpenElement(115, "span");
                    inner.AddAttribute(116, "class", "app-database");
                    inner.AddAttribute(117, "title", L["Auth.Database"].Value);
                    inner.AddContent(118, database.Name);
                    inner.CloseElement();
                }

                inner.OpenElement(119, "button");
                inner.AddAttribute(120, "type", "button");
                inner.AddAttribute(121, "class", "app-user app-user-button");
                inner.AddAttribute(122, "title", L["Account.Title"].Value);
                // Passes false here, while OnAfterRenderAsync passes true when it opens the same
                // dialog to ask for missing names.
                inner.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _account.OpenAsync(false)));
                inner.AddContent(124, context.User.Identity?.Name);
                inner.CloseElement();

                inner.OpenComponent<SfButton>(126);
                inner.AddComponentParameter(127, "CssClass", "e-flat");
                inner.AddComponentParameter(128, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignOutAsync));
                inner.AddAttribute(129, "ChildContent", (RenderFragment)(content => content.AddContent(130, L["Auth.SignOut"].Value)));
                inner.CloseComponent();
            }

            // The password dialog is never opened directly from the layout; AccountDialog requests
            // it through OnChangePassword, and its own sign-out request runs SignOutAsync.
            inner.OpenComponent<ChangePasswordDialog>(131);
            inner.AddComponentParameter(132, "OnSignOut", EventCallback.Factory.Create(this, SignOutAsync));
            inner.AddComponentReferenceCapture(133, value => _password = (ChangePasswordDialog)value);
            inner.CloseComponent();

            inner.OpenComponent<AccountDialog>(135);
            inner.AddComponentParameter(136, "OnChangePassword", EventCallback.Factory.Create(this, () => _password.Open()));
            inner.AddComponentReferenceCapture(137, value => _account = (AccountDialog)value);
            inner.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(139, "main");
        builder.AddAttribute(140, "class", "app-content");
        // The key combines culture name and effective theme, for example "en-US|dark"; switching
        // to "vi-VN|dark" changes the key, so Blazor throws away and rebuilds the main element and
        // the page inside it instead of patching it.
        builder.SetKey(Culture.Current.Name + "|" + Themes.Effective);
        builder.AddContent(141, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void BuildHosts(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ToastHost>(143);
        builder.CloseComponent();
        builder.OpenComponent<BusyHost>(145);
        builder.CloseComponent();
        builder.OpenComponent<NoticeHost>(147);
        builder.CloseComponent();
        builder.OpenComponent<PrintPreviewHost>(149);
        builder.CloseComponent();

        // The create-window host and the layout.host extension slot exist only for signed-in
        // users; the other hosts and the help panel render always.
        builder.OpenComponent<AuthorizeView>(151);
        builder.AddAttribute(152, "Authorized", (RenderFragment<AuthenticationState>)(context => inner =>
        {
            inner.OpenComponent<CreateWindowHost>(153);
            inner.CloseComponent();
            inner.OpenComponent<ExtensionSlot>(155);
            inner.AddComponentParameter(156, "Name", "layout.host");
            inner.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<HelpPanel>(158);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each handler added here is removed in Dispose; Culture.Changed calls StateHasChanged
    /// directly, while theme, branding and badge changes go through OnThemeChanged, which
    /// dispatches via InvokeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        Culture.Changed += StateHasChanged;
        Themes.Changed += OnThemeChanged;
        Branding.Changed += OnThemeChanged;
        ApiClient.MaintenanceStarted += OnMaintenance;
        Badges.Changed += OnThemeChanged;
    }

    /// <summary>
    /// Forces a full browser reload of the current address, discarding client state, as soon as the
    /// API client reports that maintenance has started.
    /// </summary>
    private void OnMaintenance() => Navigation.NavigateTo(Navigation.Uri, true);

    /// <summary>
    /// Runs on every parameter set; Blazor renders once before the returned task completes and
    /// again after it finishes.
    /// </summary>
    protected override Task OnParametersSetAsync() => Branding.EnsureLoadedAsync();

    /// <summary>
    /// The name check runs after every render until it has fired once, because _account and
    /// Auth.User may still be null on early renders before the authorized content appears.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _self = DotNetObjectReference.Create(this);
            // The watcher returns the current narrow state immediately; later changes arrive
            // through SetNarrow.
            var narrow = await JS.InvokeAsync<bool>("prilenix.menu.watch", _self);
            SetNarrow(narrow);
        }

        // Chưa đủ họ/tên → mời đặt lại (chỉ một lần mỗi phiên).
        if (_nameAsked)
        {
            return;
        }

        var user = Auth.User;
        if (user is not null && _account is not null && UserNames.Missing(user.FirstName, user.LastName))
        {
            // The flag is set before awaiting the dialog, so a render that happens while the
            // dialog opens cannot open it a second time.
            _nameAsked = true;
            await _account.OpenAsync(true);
        }
    }

    [JSInvokable]
    public void SetNarrow(bool narrow)
    {
        if (_narrow == narrow)
        {
            return;
        }
        _narrow = narrow;
        StateHasChanged();
    }

    [JSInvokable]
    public void MenuClosed()
    {
        _menuOpen = false;
        StateHasChanged();
    }

    private async Task OpenMenuAsync()
    {
        // The flag is set before the JavaScript call; as an event callback, the component
        // re-renders after the handler, applying the open classes.
        _menuOpen = true;
        await JS.InvokeVoidAsync("prilenix.menu.open");
    }

    /// <summary>
    /// Leaves _menuOpen untouched and relies on JavaScript calling MenuClosed to reset it.
    /// </summary>
    private async Task CloseMenuAsync() => await JS.InvokeVoidAsync("prilenix.menu.close");

    private async Task OpenAccountAsync()
    {
        await CloseMenuAsync();
        await _account.OpenAsync(false);
    }

    private async Task SignOutFromMenuAsync()
    {
        await CloseMenuAsync();
        await SignOutAsync();
    }

    private void OnThemeChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Badge updates and operations are stopped before the session ends, then the app navigates to
    /// login without a full reload, so the static name prompt flag and other in-memory state
    /// survive.
    /// </summary>
    private async Task SignOutAsync()
    {
        Badges.Stop();
        await Operations.StopAsync();
        await Auth.SignOutAsync();
        Navigation.NavigateTo("login", forceLoad: false);
    }

    /// <summary>
    /// Removes the same five handlers added in OnInitialized and releases the JavaScript reference
    /// if the first render created one.
    /// </summary>
    public void Dispose()
    {
        Culture.Changed -= StateHasChanged;
        Themes.Changed -= OnThemeChanged;
        Branding.Changed -= OnThemeChanged;
        ApiClient.MaintenanceStarted -= OnMaintenance;
        Badges.Changed -= OnThemeChanged;
        _self?.Dispose();
    }
}
