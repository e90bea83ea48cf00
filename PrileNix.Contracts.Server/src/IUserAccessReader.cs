namespace PrileNix.Contracts.Server;

/// <summary>Чтение учётных записей для входа: права и сведения учётной записи мигрируют по отдельности (вход строится на регистрации).</summary>
public interface IUserAccessReader
{
    /// <summary>
    /// May return null, so callers must check before reading access.
    /// </summary>
    Task<UserAccess?> FindAsync(Guid userId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UserContact>> ContactsAsync(CancellationToken cancellationToken = default);
}
