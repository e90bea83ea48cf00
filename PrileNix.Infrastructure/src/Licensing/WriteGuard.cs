using PrileNix.Domain;

namespace PrileNix.Infrastructure.Licensing;

/// <summary>
/// Operational write block: writing is refused while the licence is in the read-only state.
/// <see cref="Allow"/> lifts the block for the current asynchronous flow.
/// </summary>
public sealed class WriteGuard(LicenseService license)
{
    // AsyncLocal: the permission follows the asynchronous flow, also across thread switches
    private static readonly AsyncLocal<bool> Allowed = new();

    /// <summary>Allow writing until the returned handle is disposed — for the system paths only.</summary>
    public static IDisposable Allow() { var before = Allowed.Value; Allowed.Value = true; return new Restore(before); }

    /// <summary>
    /// Dispose restores the earlier value, so nested Allow scopes unwind correctly when disposed in
    /// reverse order.
    /// </summary>
    private sealed class Restore(bool before) : IDisposable
    {
        public void Dispose() => Allowed.Value = before;
    }

    /// <summary>
    /// Allow lifts only the read-only block; in every other state writing is not blocked anyway.
    /// </summary>
    public bool IsBlocked => !Allowed.Value && license.IsReadOnly;
    public void EnsureWritable()
    {
        if (IsBlocked) throw new DomainException("license_read_only");
    }
}
