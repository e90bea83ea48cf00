/*
 * Carries three separate permission flags (read, send, edit) as one immutable value.
 */
namespace PrileNix.Mail.Server.Application;

/// <summary>
/// Records compare by value, so two instances with the same three flags are equal.
/// </summary>
public sealed record MailRights(bool Read, bool Send, bool Edit);
