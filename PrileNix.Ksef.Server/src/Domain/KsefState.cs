using PrileNix.Domain;
using PrileNix.Ksef.Contracts;

namespace PrileNix.Ksef.Server.Domain;

/// <summary>Obserwowany stan integracji z KSeF — pojedynczy wiersz o stałym <see cref="SingleId"/>.</summary>
public sealed class KsefState : Entity
{
    /// <summary>
    /// Fixed id: Create always yields this id, so the table holds one state row.
    /// </summary>
    public static readonly Guid SingleId = new("6b1f0f8e-4d1a-4c38-9a2a-7f3d2c1b0a01");

    private KsefState() { }

    public static KsefState Create() => new() { Id = SingleId, Availability = KsefAvailability.Unknown, Messages = "[]" };

    public KsefAvailability Availability { get; private set; }

    public DateTimeOffset? CheckedAt { get; private set; }

    public string Messages { get; private set; } = "[]";

    /// <summary>Zapisuje wynik sondy. Zwraca czy <b>zmienił się</b> availability.</summary>
    public bool Update(KsefAvailability availability, string messages, DateTimeOffset now)
    {
        // Compared before overwriting; Messages and CheckedAt change on every call, but the result
        // is true only when availability differs.
        var changed = availability != Availability;
        Availability = availability;
        Messages = messages;
        CheckedAt = now;
        return changed;
    }
}

/// <summary>Tokenowe poświadczenie KSeF z panelu — pojedynczy wiersz o stałym <see cref="SingleId"/>,
/// token przechowywany w postaci zaszyfrowanej.</summary>
public sealed class KsefCredential : Entity
{
    /// <summary>
    /// Fixed id: Create always yields this id, so there is one credential row.
    /// </summary>
    public static readonly Guid SingleId = new("9c2d4b7e-1f3a-4e5b-8c6d-2a1b0f9e8d71");

    private KsefCredential() { }

    /// <summary>
    /// Token is empty until Set is called.
    /// </summary>
    public static KsefCredential Create() => new() { Id = SingleId, ProtectedToken = "" };

    /// <summary>Zaszyfrowany token KSeF.</summary>
    public string ProtectedToken { get; private set; } = "";

    public DateTimeOffset UpdatedAt { get; private set; }

    public string? UpdatedBy { get; private set; }

    public void Set(string protectedToken, string? user, DateTimeOffset now)
    {
        // Stored exactly as passed; this method does no encryption.
        ProtectedToken = protectedToken;
        UpdatedBy = user;
        UpdatedAt = now;
    }
}
