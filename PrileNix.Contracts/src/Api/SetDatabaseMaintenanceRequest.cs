namespace PrileNix.Contracts.Api;

/// <summary>
/// The service operator's service-availability lock, set or cleared by the
/// account owner. On: users are blocked <b>with a message</b>
/// (<see cref="Message"/>); off: the group becomes available again.
/// </summary>
public sealed class SetDatabaseMaintenanceRequest
{
    /// <summary>true — disable all users with the message; false — clear the lock.</summary>
    public bool On { get; set; }

    /// <summary>
    /// The message shown to users while serving is off (Brevo HTML allowed);
    /// required when <see cref="On"/>.
    /// </summary>
    public string? Message { get; set; }
}
