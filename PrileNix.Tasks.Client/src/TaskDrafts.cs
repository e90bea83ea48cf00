using PrileNix.Contracts;
using PrileNix.Tasks.Contracts;

namespace PrileNix.Tasks.Client;

/// <summary>A new task filled in from another record, before the user edits it in the dialog.</summary>
public sealed record TaskDraft(IReadOnlyList<TaskLinkDto> Links, string Title, string? Description);

public static class TaskDrafts
{
    /// <summary>
    /// A task from a mail: the subject (or the no-subject text) as title, the header line and the
    /// message text as description, linked to the message and to every record the message is
    /// linked to.
    /// </summary>
    public static TaskDraft FromMessage(Guid messageId, string? subject, string header, string? text,
        IReadOnlyList<RecordLink> links, string noSubject)
    {
        var title = string.IsNullOrWhiteSpace(subject) ? noSubject : subject.Trim();
        List<TaskLinkDto> taskLinks = [new(TaskLinkKinds.MailMessage, messageId, title)];
        taskLinks.AddRange(links.Where(l => l.Id != messageId).Select(l => new TaskLinkDto(l.Kind, l.Id, l.Title)));
        var description = string.IsNullOrWhiteSpace(text) ? header : header + "\n\n" + text.Trim();
        // The limits of SaveTaskRequestValidator.
        return new(taskLinks, Clip(title, 300), Clip(description, 20000));
    }

    private static string Clip(string text, int length) => text.Length <= length ? text : text[..length];
}
