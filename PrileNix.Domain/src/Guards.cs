/*
 * Validation helpers that either return the value or throw a DomainException carrying a rule code
 * and the field name, plus an extension that sorts numbered lines by No.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrileNix.Domain;

public static class Guard
{
    public static string NotEmpty(string? value, string field) =>
        string.IsNullOrWhiteSpace(value) ? throw new DomainException("required", field) : value.Trim();

    /// <summary>
    /// Zero is rejected here, while NotNegative accepts it.
    /// </summary>
    public static decimal Positive(decimal value, string field) =>
        value <= 0 ? throw new DomainException("must_be_positive", field) : value;

    public static decimal NotNegative(decimal value, string field) =>
        value < 0 ? throw new DomainException("must_not_be_negative", field) : value;
}

public static class NumberedLines
{
    public static IReadOnlyList<T> InOrder<T>(this IEnumerable<T> lines) where T : INumberedLine
        => lines.OrderBy(l => l.No).ToList();
}

public interface INumberedLine
{
    int No { get; }
}
