/*
 * Declares two small immutable records: a KSeF notes-sent flag and rate-warning dates.
 */
namespace PrileNix.Ksef.Contracts;

public sealed record KsefNotesInfo(bool Sent);

/// <summary>Ostrzeżenie kursowe KSeF.</summary>
public sealed record KsefRateWarningDto(DateOnly IssuedOn, DateOnly SentOn, DateOnly RateDay, bool Accepted);
