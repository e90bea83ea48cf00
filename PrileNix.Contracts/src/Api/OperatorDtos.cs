namespace PrileNix.Contracts.Api;

public sealed class CreateDatabaseRequest
{
    public string? Name { get; set; }
    public string? Key { get; set; }
    public string? DatabaseName { get; set; }
    public string? Server { get; set; }
    public string? Address { get; set; }
    public bool IsTest { get; set; }
    public string? TemplateKey { get; set; }
    public List<string> Plugins { get; set; } = [];
    public string? AdminUserName { get; set; }
    public string? AdminFirstName { get; set; }
    public string? AdminLastName { get; set; }
    public string? AdminEmail { get; set; }
    public string? AdminPassword { get; set; }
}

/// <summary>A switchable plugin offered for a new database.</summary>
public sealed record OperatorPluginDto(
    string Id,
    string Name,
    string Description,
    IReadOnlyList<string> Dependencies,
    bool EnabledByDefault,
    bool RequiresLicense,
    bool Licensed);

/// <summary>The installation's outgoing mail account; the password is never returned.</summary>
public sealed record InstallationMailDto(
    string? Host,
    int Port,
    bool StartTls,
    string? From,
    string? FromName,
    string? UserName,
    bool HasPassword);

public sealed class SaveInstallationMailRequest
{
    public string? Host { get; set; }
    public int Port { get; set; } = 587;
    public bool StartTls { get; set; } = true;
    public string? From { get; set; }
    public string? FromName { get; set; }
    public string? UserName { get; set; }
    /// <summary>Empty keeps the stored password.</summary>
    public string? Password { get; set; }
    public bool ClearPassword { get; set; }
}

public sealed class TestInstallationMailRequest
{
    public string? To { get; set; }
}

/// <summary>Which pg_dump/pg_restore is used, where it came from and what else was found.</summary>
public sealed record PgToolsDto(
    bool Usable,
    string? Version,
    string? Folder,
    string Source,
    int ServerMajor,
    string? ConfiguredPath,
    string? ChosenFolder,
    IReadOnlyList<PgToolsCandidateDto> Candidates);

public sealed class SetPgToolsRequest
{
    /// <summary>Null goes back to the automatic choice.</summary>
    public string? Folder { get; set; }
}

public sealed record SplashSettingsDto(string Animation, IReadOnlyList<string> Available);

public sealed class SetSplashRequest
{
    public string? Animation { get; set; }
}

/// <summary>A trial of a new version running beside production.</summary>
public sealed record TrialInfo(string Version, DateTimeOffset? CopiedAt);

/// <summary>What the client reads before sign-in.</summary>
public sealed record ClientConfig(string? SyncfusionLicense, string Language, string Version)
{
    public TrialInfo? Trial { get; init; }
    public string? Brand { get; init; }
}
