using System.Security.Claims;

namespace PrileNix.Mail.Server.Application;

/// <summary>
/// The caller of a mail endpoint: the user id, whether they hold mail.accounts.manage, and the
/// principal itself (for per-print permission checks).
/// </summary>
public sealed record MailSender(Guid UserId, bool Manager, ClaimsPrincipal Principal);
