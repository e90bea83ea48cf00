using System;

namespace PrileNix.Contracts.Api;

/// <summary>
/// Timed service-operator access, as seen by the account owner: until
/// when (null = not granted) and who granted it. <see cref="Cloud"/> tells the
/// page whether the database is a cloud database — where the connection exists
/// from the first use and needs no request first.
/// </summary>
public sealed record ServiceAccessDto(DateTimeOffset? Until, string? GrantedBy, bool Cloud);

/// <summary>The account owner's service-operator login request: grant
/// the SuperAdmins timed access to this database. The login emails go to the
/// notification address the owner set when editing the database.</summary>
public sealed class GrantServiceAccessRequest
{
    /// <summary>The maximum grant: 72 hours (3 days) — the legal maximum
    /// for data moving to a third country. The server enforces it too.</summary>
    public const int MaxHours = 72;

    /// <summary>
    /// Defaults to 4 hours when the request leaves it out. This class does not check the range, so
    /// zero, negative values and values above MaxHours all reach the server. The server enforces
    /// the 72-hour limit on its side.
    /// </summary>
    public int Hours { get; set; } = 4;
}

/// <summary>A fresh server URL for the control plane — the
/// SuperAdmins sign in at a time of their own.</summary>
public sealed record ServiceSessionDto(string Url);

/// <summary>
/// A SuperAdmin's request to open the control plane.
/// </summary>
public sealed class ServiceLoginRequest
{
    /// <summary>The owner's account name.</summary>
    public string? Code { get; set; }
}

/// <summary>What soon deletes a database and must be confirmed first.</summary>
public sealed class ConfirmDeletionRequest
{
    /// <summary>The database name, repeated to prevent an accidental delete.</summary>
    public string? Confirm { get; set; }
}
