namespace PrileNix.Contracts.Updates;

// •• Jedna uwaga nie zatrzymuje listy i wolno ją pokazać normalnie ••

// •• Komunikat budowany z kodu jest przy polskim i przy angielskim wyświetlaczu ••

public sealed record UpdateProblemDto(string Code, string Message, IReadOnlyList<string> Arguments);
