namespace PrileNix.Contracts;

// •• Spójne odwołanie do innego rekordu ••

public sealed record RecordLink(string Kind, Guid Id, string Title);
