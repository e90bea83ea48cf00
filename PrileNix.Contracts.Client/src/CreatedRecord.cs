namespace PrileNix.Contracts.Client;

/// <summary>What a create window reports once it has saved: the record's number and where it opens.</summary>
public sealed record CreatedRecord(string? Number, string? Url);
