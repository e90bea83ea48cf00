namespace PrileNix.Contracts.Server;

/// <summary>Reads and checks the custom field values stored on a record (as JSON).</summary>
public interface ICustomFieldService
{
    /// <summary>Checks the submitted values against the entity's definitions and returns the JSON to store.</summary>
    Task<string?> NormalizeAsync(string entityKey, IReadOnlyDictionary<string, string?> values, string? existingJson = null, CancellationToken cancellationToken = default);

    /// <summary>As above; <paramref name="related"/> holds the values of related records, grouped under their entity.</summary>
    Task<string?> NormalizeAsync(string entityKey, IReadOnlyDictionary<string, string?> values, IReadOnlyDictionary<string, IReadOnlyDictionary<string, string?>> related, string? existingJson = null, CancellationToken cancellationToken = default);

    /// <summary>The stored JSON as key/value pairs.</summary>
    Dictionary<string, string?> Read(string? json);

    /// <summary>Leaves out the values the current user may not see.</summary>
    Dictionary<string, string?> ForViewer(string entityKey, Dictionary<string, string?> values);
}

/// <summary>Creates the custom field definitions that seeding needs.</summary>
public interface ICustomFieldSetup
{
    /// <summary>Creates a text field with this key unless the entity already has one.</summary>
    Task EnsureTextFieldAsync(string entityKey, string key, string label, CancellationToken cancellationToken = default);
}
