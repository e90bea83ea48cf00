namespace PrileNix.Contracts.Portal;

/// <summary>Aktif oturumu yayınlayan servis.</summary>
public interface IPortalSession
{
    /// <summary>Aktif oturum; girişsiz iken null — IsSignedIn ile denetle.</summary>
    PortalSession? Current { get; }

    bool IsSignedIn { get; }

    event Action? Changed;

    /// <summary>
    /// Null stands for the signed-out state, as on Current.
    /// </summary>
    Task SetAsync(PortalSession? session);
}
