using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// Which document types the signed-in user has switched off, read from their user
/// document rather than from a fact of its own.
///
/// Re-reads whenever <see cref="AuthService"/> announces a change of user, so a new sign-in
/// never inherits the previous user's set, and unsubscribes at <see cref="Dispose"/>.
/// </summary>
public sealed class DocumentTypesService : IDocumentTypes, IDisposable
{
    private readonly AuthService _auth;

    /// <summary>The document types that are switched off.</summary>
    private HashSet<string> _disabled = new(StringComparer.Ordinal);

    public DocumentTypesService(AuthService auth)
    {
        _auth = auth;
        _auth.Changed += OnUserChanged;
        // Runs once here so the set starts from whoever is already signed in.
        OnUserChanged();
    }

    public event Action? Changed;

    /// <summary>
    /// Unknown types count as enabled. Only the listed ones are off.
    /// </summary>
    public bool IsEnabled(string documentType) => !_disabled.Contains(documentType);

    /// <summary>Updates the set and announces it only when it actually changed.</summary>
    public void Update(string documentType, bool enabled)
    {
        // Remove and Add return false when nothing changed, so a no-op raises no Changed. The
        // change stays local and is not saved here.
        if (enabled ? _disabled.Remove(documentType) : _disabled.Add(documentType))
            Changed?.Invoke();
    }

    private void OnUserChanged()
    {
        // A fresh set replaces the old one. With no user it is empty, so every type counts as
        // enabled.
        _disabled = new HashSet<string>(_auth.User?.DisabledDocumentTypes ?? [], StringComparer.Ordinal);
        Changed?.Invoke();
    }

    public void Dispose() => _auth.Changed -= OnUserChanged;
}
