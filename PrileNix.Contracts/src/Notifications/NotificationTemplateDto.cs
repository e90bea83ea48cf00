namespace PrileNix.Contracts.Notifications;

/// <summary>
/// Text of a notification in its default form (<c>Default/*.cshtml</c>) or overridden for the instance (<c>Local/*.cshtml</c>)
/// — edited by an administrator. Parameters and the list of channels come from the template itself.
/// </summary>
public sealed record NotificationTemplateDto(
    string Key,
    string TitleKey,
    IReadOnlyList<string> Parameters,
    string Language,
    string? Subject,
    string? Body,
    bool IsOverridden) {
    /// <summary>Short version for SMS; <c>null</c> — no such variant.</summary>
    public string? ShortBody { get; init; }
}

/// <summary>Saving the template. Only the text — parameters and the list of channels are determined by the file itself and do not change.</summary>
public sealed class SaveNotificationTemplateRequest {
    public string ShortBody { get; set; } = null!;
    /// <summary>
    /// An omitted subject or body is saved as empty text, not null.
    /// </summary>
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
}

/// <summary>Sending a test message. Address of the selected channel; <c>null</c> — skip the channel.</summary>
public sealed class TestNotificationRequest {
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string Template { get; set; } = "";
    /// <summary>
    /// Polish is used when the request names no language.
    /// </summary>
    public string Language { get; set; } = "pl";
}
