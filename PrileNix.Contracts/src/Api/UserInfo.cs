using System;
using System.Collections.Generic;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Api;

/// <summary>
/// User summary for client – after sign-in or reading own profile.
/// </summary>
/// <param name="Id">User id</param>
/// <param name="UserName">Display name</param>
/// <param name="Roles">Assigned roles</param>
/// <param name="Permissions">Permission codes aggregated from roles,
/// superuser effectively holds all of them</param>
/// <param name="Theme">Preferred client theme – <see cref="UiThemes"/>, null = system default</param>
public sealed record UserInfo(
    Guid Id,
    string UserName,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    string? Theme = null,
    RibbonPosition? RibbonPosition = null,
    RibbonPosition CompanyRibbonPosition = RibbonPosition.Top,
    DatabaseInfo? Database = null
) {
    /// <summary>
    /// Document types disabled at the user level (intersection/restriction layered on top of
    /// the company's AllowedDocumentTypes). Server never lists disabled types in the sidebar.
    /// </summary>
    public IReadOnlyList<string> DisabledDocumentTypes { get; init; } = [];

    /// <summary>
    /// True when the user must replace their password before continuing to use the app
    /// (e.g. after an admin reset). Client redirects them to the "change password" screen until
    /// <c>ChangeOwnPassword</c> clears the flag.
    /// </summary>
    public bool MustChangePassword { get; init; }

    /// <summary>Personal sidebar ordering — group identifiers (menu code or <c>program-module:Code</c>).</summary>
    public IReadOnlyList<string> MenuGroupOrder { get; init; } = [];

    // ------------------------------------------------------------------
    // Per-acc-year contact/profile data (denormalized for fast reads).
    // ------------------------------------------------------------------

    /// <summary>User's first name (current acc year, null if unset).</summary>
    public string? FirstName { get; init; }

    /// <summary>User's last name (current acc year, null if unset).</summary>
    public string? LastName { get; init; }

    /// <summary>
    /// Display name composed of <c>LastName FirstName</c> (or the login as a fallback when names are
    /// missing). Used in UI headers, audit and "via" annotations.
    /// </summary>
    public string DisplayName { get; init; } = "";

    /// <summary>Confirmed mobile phone (E.164 e.g. "+421900000000"); null when unset.</summary>
    public string? Phone { get; init; }

    /// <summary>True when <see cref="Phone"/> has been verified via an SMS code.</summary>
    public bool PhoneConfirmed { get; init; }

    /// <summary>
    /// Phone changed but awaiting verification — the new number sits here until the code is confirmed,
    /// at which point it is promoted into <see cref="Phone"/>.
    /// </summary>
    public string? PendingPhone { get; init; }

    /// <summary>
    /// Where the list filter panel appears (Top above the list / Bottom below). Per-user (the operator
    /// chose it for themselves, shared across acc-years).
    /// </summary>
    public ListPanelPosition FilterPanelPosition { get; init; } = ListPanelPosition.Top;
}
