namespace PrileNix.Contracts.Server;

/// <summary>What the client needs to render the configured bot check: the provider, its site key and its script URL.</summary>
public sealed record CaptchaWidgetDto(string Provider, string SiteKey, string ScriptUrl);
