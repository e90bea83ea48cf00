/*
 * Pairs a user id with permissions; each flag is true only when its exact key is in the set.
 */
namespace PrileNix.Infrastructure.Lists;

/// <summary>
/// Kullanıcı kimliği + izin seti.
/// </summary>
public sealed record ListUser(Guid UserId, IReadOnlySet<string> Permissions)
{
    public bool CanCustomize    => Permissions.Contains("core.lists.customize");
    public bool CanSetCompany   => Permissions.Contains("core.lists.company");
    public bool CanFormat       => Permissions.Contains("core.lists.format");
    /// <summary>
    /// Separate key from core.lists.format; holding either one does not grant the other.
    /// </summary>
    public bool CanFormatCompany => Permissions.Contains("core.lists.format.company");
    public bool CanExport       => Permissions.Contains("core.lists.export");
}
