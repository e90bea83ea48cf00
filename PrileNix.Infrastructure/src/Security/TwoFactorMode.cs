namespace PrileNix.Infrastructure.Security;

/// <summary>Who must sign in with a second step (the "security" setting <c>twoFactor</c>).</summary>
public enum TwoFactorMode
{
    /// <summary>Nobody by policy; single users may still be required by an administrator.</summary>
    Off,
    /// <summary>Users holding one of the roles of <c>twoFactorRoles</c>.</summary>
    Roles,
    Everyone,
}
