namespace PrileNix.Contracts.Documents;

/// <summary>The preview the Delete door shows: the notices, and is the document deletable.</summary>
public sealed record DeletePreviewDto(Guid Id, string Number, bool Deletable, IReadOnlyList<DeleteNoticeDto> Notices)
{
    public int Priority { get; init; }

    public bool Cancels { get; init; }
}

/// <summary>One notice, with the relief - granted or not.</summary>
public sealed record DeleteNoticeDto(DeleteNoticeKind Kind, string Code, string? Argument, string? Permission, bool Granted);

/// <summary>The confirmation - the number one retypes, and the reason the register asks for.</summary>
public sealed class DeleteRequest
{
    public string? Number { get; set; }

    public string? Reason { get; set; }
}

/// <summary>What the delete said - Number names what was deleted; NotReserved names the numbers the ledger could not take.</summary>
public sealed record DeleteResultDto(string Number, IReadOnlyList<string> NotReserved);

/// <summary>Builds a preview from the notices (Of) and names the notice that refuses a delete (Refusal).</summary>
public static class DeletePreviews
{
    public static DeletePreviewDto Of(Guid id, string number, IEnumerable<DeleteNotice> notices, Func<string, bool> granted, int priority = 0)
    {
        // granted is asked only about notices that name a permission.
        var rows = notices
            .Select(n => new DeleteNoticeDto(n.Kind, n.Code, n.Argument, n.Permission, n.Permission is null || granted(n.Permission)))
            .ToList();

        //Deletable - nothing blocked and every named relief held. A notice needing no permission is granted already, so it never says no on its own.
        var deletable = rows.All(n => n.Kind != DeleteNoticeKind.Blocking && n.Granted);
        return new DeletePreviewDto(id, number, deletable, rows) { Priority = priority };
    }

    /// <summary>The notice a refusal names - the block first, then the first relief not granted, then a confirmation that does not match the number; null when none stands.</summary>
    public static (string Code, object? Argument)? Refusal(IEnumerable<DeleteNotice> notices, Func<string, bool> granted, string number, string? typed, bool byNumber = true)
    {
        // Listed once, so a lazy source is read a single time across both searches.
        var all = notices.ToList();
        var block = all.FirstOrDefault(n => n.Kind == DeleteNoticeKind.Blocking);
        // A block without an argument names the document number instead.
        if (block is not null) return (block.Code, block.Argument ?? number);

        // Reached only when nothing blocks; notices naming no permission never count.
        var lack = all.FirstOrDefault(n => n.Permission is not null && !granted(n.Permission));
        if (lack is not null) return ("document_delete_permission", lack.Permission);

        // Trimmed and case-insensitive, so " ab-1 " matches "AB-1"; a null entry never matches,
        // and byNumber false skips this check.
        if (byNumber && !string.Equals(typed?.Trim(), number, StringComparison.OrdinalIgnoreCase))
            return ("document_delete_confirm", number);

        return null;
    }
}
