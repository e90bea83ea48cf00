namespace PrileNix.Contracts.Api;

/// <summary>
/// Granice tokenów osobistych.
/// </summary>
public static class PersonalTokenRules
{
    // Prefiks „tfc_” odróżnia token osobisty od innych wartości.
    public const string Prefix = "tfc_";
    public const int MaxDays = 365;
    public const int MaxActivePerUser = 10;

    // Ścieżki dostępne dla tokenu — tylko endpoint MCP, nie cały „/api/ai”.
    public static readonly string[] AllowedPaths = ["/api/ai/mcp"];
}

/// <summary>Jeden token, tak jak go widać w panelu — bez wartości tajnej: ta dostaje się
/// tylko raz, przy tworzeniu.</summary>
public sealed record PersonalTokenDto(
    Guid Id, string Name, string Prefix,
    DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt, DateTimeOffset? LastUsedAt,
    bool Revoked);

public sealed class CreatePersonalTokenRequest
{
    /// <summary>
    /// Empty rather than null when the client omits the name.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Default lifetime when the client sends none; it lies within MaxDays.
    /// </summary>
    public int Days { get; set; } = 90;
}

/// <summary>Wynik utworzenia — <see cref="Token"/> to jedyny raz, gdy wartość tajna
/// jest jawna.</summary>
public sealed record CreatedPersonalToken(Guid Id, string Token, DateTimeOffset ExpiresAt);
