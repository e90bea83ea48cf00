using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Plugins;

namespace PrileNix.Contracts.Server;

/// <summary>Aperçu d'un utilisateur du titulaire (id réel).</summary>
public sealed record DirectoryUser(Guid Id, string UserName, bool Active)
{
    /// <summary>
    /// Record equality includes this field. A display name equal to UserName and no display name at
    /// all look the same but compare unequal.
    /// </summary>
    private readonly string? _displayName;

    /// <summary>
    /// Falls back to UserName when no display name is set or it is set to null.
    /// </summary>
    public string DisplayName { get => _displayName ?? UserName; init => _displayName = value; }
}

/// <summary>
/// Vue ÉTENDUE d'un utilisateur : identité + l'ENSEMBLE DES CODES de droits effectifs.
/// </summary>
public sealed record UserAccess(Guid Id, string UserName, string? Email, bool Active,
    IReadOnlySet<string> Permissions)
{
    private readonly string? _displayName;

    public string DisplayName { get => _displayName ?? UserName; init => _displayName = value; }
}

/// <summary>Un groupe d'utilisateurs du titulaire.</summary>
public sealed record UserGroupInfo(Guid Id, string Name, int Priority);

/// <summary>
/// Un utilisateur du titulaire avec son adresse de contact.
/// </summary>
public sealed record UserContact(Guid Id, string UserName, string? Email, bool Active)
{
    private readonly string? _displayName;

    public string DisplayName { get => _displayName ?? UserName; init => _displayName = value; }
}
