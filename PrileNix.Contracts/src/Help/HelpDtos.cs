/*
 * Immutable records for help content: a table of contents lists one language's chapter summaries,
 * and a chapter record carries that chapter's HTML.
 */
namespace PrileNix.Contracts.Help;

public sealed record HelpChapterSummaryDto(
    string Key,
    string Title,
    string AreaKey,
    int Order,
    IReadOnlyList<string> Routes);

public sealed record HelpTocDto(string Language, IReadOnlyList<HelpChapterSummaryDto> Chapters);
public sealed record HelpChapterDto(string Key, string Title, string AreaKey, string Language, string Html);
