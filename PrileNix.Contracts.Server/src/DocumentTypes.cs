namespace PrileNix.Contracts.Server;

/// <summary>Which document types the company switched off.</summary>
public interface IDocumentTypeAvailability
{
    /// <summary>Keys of the available types that are switched off.</summary>
    Task<IReadOnlySet<string>> DisabledAsync(CancellationToken cancellationToken = default);

    /// <summary>An unknown type, or one that cannot be switched off, counts as enabled.</summary>
    Task<bool> IsEnabledAsync(string documentType, CancellationToken cancellationToken = default);

    /// <summary>Throws <c>document_type_disabled</c> when the type is switched off.</summary>
    Task EnsureEnabledAsync(string documentType, CancellationToken cancellationToken = default);
}

/// <summary>The on/off options a document type carries (registered as document type options).</summary>
public interface IDocumentTypeOptions
{
    Task<bool> IsOnAsync(string documentType, string option, CancellationToken cancellationToken = default);
}

/// <summary>What still uses a document type, so that it cannot be switched off.</summary>
public interface IDocumentTypeUsage
{
    /// <summary>Descriptions of what blocks switching the type off; empty when nothing does.</summary>
    Task<IReadOnlyList<string>> BlockersAsync(string documentType, CancellationToken cancellationToken = default);
}

/// <summary>The registers a type that keeps its own register numbers apart in (e.g. cash desks).</summary>
public interface IDocumentTypeScopes
{
    /// <summary>The scopes of the type; empty for a type the provider does not know.</summary>
    Task<IReadOnlyList<DocumentScope>> GetAsync(string documentType, CancellationToken cancellationToken = default);
}
