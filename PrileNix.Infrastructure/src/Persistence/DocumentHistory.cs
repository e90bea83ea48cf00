using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Documents;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Persistence;

/// <summary>One row per action: the acting user, when, and the fields it changed.</summary>
public sealed class DocumentHistoryEntry
{
    /// <summary>
    /// Version 7 GUIDs are time-ordered.
    /// </summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();
    public required string DocumentType { get; set; }
    public Guid DocumentId { get; set; }
    public required string Number { get; set; }
    public required string Action { get; set; }
    public DateTimeOffset At { get; set; }
    public string? UserName { get; set; }
    public string? Note { get; set; }
    /// <summary>
    /// An empty list means no field changed.
    /// </summary>
    public string Changes { get; set; } = "[]";
}

/// <summary>The append-only ledger. Recorded in the same transaction as the change, so the two cannot diverge.</summary>
public sealed class DocumentHistory(CoreDbContext db, ICurrentUser user, TimeProvider clock) : IDocumentHistory
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public void Record(string documentType, Guid documentId, string number, string action,
        object? before, object? after, string? note = null)
    {
        // Only added, not saved, so the entry is written by the caller's own save and inside its
        // transaction.
        db.DocumentHistory.Add(new DocumentHistoryEntry
        {
            DocumentType = documentType, DocumentId = documentId, Number = number, Action = action,
            At = clock.GetUtcNow(), UserName = user.UserName,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
            Changes = JsonSerializer.Serialize(Compare(before, after), Json),
        });
    }

    public async Task<IReadOnlyList<DocumentHistoryEntryDto>> ListAsync(string documentType, Guid documentId,
        CancellationToken cancellationToken = default)
    {
        var entries = await db.DocumentHistory.AsNoTracking()
            .Where(e => e.DocumentType == documentType && e.DocumentId == documentId)
            .OrderBy(e => e.At).ToListAsync(cancellationToken);
        return entries.Select(e => new DocumentHistoryEntryDto(e.Id, e.Action, e.At, e.UserName, e.Number, e.Note,
            JsonSerializer.Deserialize<List<DocumentFieldChange>>(e.Changes, Json) ?? [])).ToList();
    }

    /// <summary>Every key either side defines, valued in each side - so created and deleted entries fall out for free.</summary>
    public static IReadOnlyList<DocumentFieldChange> Compare(object? before, object? after)
    {
        var was = Flatten(before);
        var now = Flatten(after);
        // A key missing on one side counts as null. For example, before null and after
        // {"name":"A"} gives Name: null → "A".
        return was.Keys.Union(now.Keys)
            .Where(k => was.GetValueOrDefault(k) != now.GetValueOrDefault(k))
            .Select(k => new DocumentFieldChange(k, was.GetValueOrDefault(k), now.GetValueOrDefault(k)))
            .ToList();
    }

    /// <summary>
    /// Collection items are keyed by their "key" or "code" member where they have one, and by position otherwise,
    /// so appending a keyed line or deleting one from the middle of a table reports only that line.
    /// </summary>
    private static Dictionary<string, string> Flatten(object? state)
    {
        // Ordinal, so paths that differ only in case stay distinct.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (state is not null)
        {
            Walk(JsonSerializer.SerializeToNode(state, Json)!, "", values);
        }
        return values;
    }

    private static void Walk(JsonNode node, string path, Dictionary<string, string> values)
    {
        switch (node)
        {
            case JsonObject o:
                foreach (var (key, value) in o)
                {
                    // Web defaults write camelCase, so "unitPrice" is reported as "UnitPrice".
                    var segment = char.ToUpperInvariant(key[0]) + key[1..];
                    Walk(value!, path.Length == 0 ? segment : path + "." + segment, values);
                }
                break;
            case JsonArray a:
                for (var i = 0; i < a.Count; i++)
                {
                    var item = a[i] as JsonObject;
                    // Example paths are Lines[A1].Qty when the item is keyed and Lines[2].Qty
                    // otherwise. Positions count from 1.
                    var id = item?["key"]?.ToString() ?? item?["code"]?.ToString() ?? (i + 1).ToString(CultureInfo.InvariantCulture);
                    Walk(a[i]!, $"{path}[{id}]", values);
                }
                break;
            case JsonValue v:
                // Numbers are written without trailing zeros, so a change of scale alone is not reported.
                if (v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<decimal>(out var number))
                {
                    // 1.50 and 1.5 both become "1.5". Digits past the twelfth decimal place are
                    // rounded away.
                    values[path] = number.ToString("0.############", CultureInfo.InvariantCulture);
                }
                else
                {
                    // A JSON null matches no case and records no key, so it compares equal to an
                    // absent field.
                    values[path] = v.ToString();
                }
                break;
        }
    }
}
