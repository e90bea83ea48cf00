namespace PrileNix.Contracts.Updates;

// •• Wersja, hash i gotowość paczki w tym kształcie widzi normalny admin ••

public sealed record UpdatePackageDto(string Version, string Channel, DateOnly ReleasedAt, string Notes,
    string Hash, long Size, DateTimeOffset CheckedAt, IReadOnlyList<UpdateProblemDto> Problems);
