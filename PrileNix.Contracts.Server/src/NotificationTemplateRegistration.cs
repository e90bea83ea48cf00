namespace PrileNix.Contracts.Server;

/// <summary>
/// Declares a notification template: its key, its title's translation key and the names of the
/// parameters its text takes.
/// </summary>
public sealed record NotificationTemplateRegistration(
	string Key,
	string TitleKey,
	IReadOnlyList<string> Parameters
);
