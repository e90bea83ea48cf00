namespace PrileNix.Sales.Contracts;

/// <summary>The portal login-link request. `ReturnPath` is the in-app path to resume after sign-in; `Language` is the requester's language code.</summary>
public sealed class LoginLinkRequest
{
    public string Email { get; set; } = "";
    /// <summary>
    /// Null skips the path check, but an empty string is checked and fails.
    /// </summary>
    public string? ReturnPath { get; set; }
    public string? Language { get; set; }
}
