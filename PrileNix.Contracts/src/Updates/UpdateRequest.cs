namespace PrileNix.Contracts.Updates;

// •• Polecenie aktualizacji utrzyma i pomocnik pisze ma plik żądania ••

public sealed record UpdateRequest(Guid Id, UpdateAction Action, string RequestedBy, DateTimeOffset RequestedAt)
{
    // •• Nasza ścieżka podaje hash paczki, a inna świadomie zostawia puste ••

    public string? PackageHash { get; init; }

    // •• Jedyna obecna zmiana to port Podgląd, pusty zostaje CRM ••

    public int? Port { get; init; }

    // •• Pusta lista znaczy wszystkie bazy widoczne dla instalacji ••

    public IReadOnlyList<string> Databases { get; init; } = [];

    // •• Bez podanej wartości zostaje trzydzieści dni ••

    public int Days { get; init; } = 30;
}
