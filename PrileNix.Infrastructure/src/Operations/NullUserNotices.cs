using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Operations;

/// <summary>A notice sender that sends nothing — there is no one listening.</summary>
public sealed class NullUserNotices : IUserNotices
{
    /// <summary>
    /// Completes at once for any list, an empty one included; the notice is dropped.
    /// </summary>
    public Task SendAsync(IReadOnlyCollection<Guid> userIds, UserNotice notice, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
