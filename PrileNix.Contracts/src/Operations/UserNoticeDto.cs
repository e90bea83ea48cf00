namespace PrileNix.Contracts.Operations;

    /// <summary>A personal operational-alert notice shown in the user's notice popup — the
    /// Central mirror of the Site's in-process <c>OperationalNotice</c>: a bundle key + args,
    /// not a baked string, so Central renders it in its own current UI language.</summary>
    public sealed record UserNoticeDto(
        Guid Id,
        string Source,
        string TitleKey,
        IReadOnlyList<string> TitleArgs,
        string TextKey,
        IReadOnlyList<string> TextArgs,
        string? Link,
        DateTimeOffset At);
