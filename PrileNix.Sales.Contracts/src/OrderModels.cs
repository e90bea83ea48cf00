using System;
using System.Collections.Generic;
using System.Linq;

namespace PrileNix.Sales.Contracts;

/// <summary>Stan przesunięty (zaliczka) do nagłówka ZD, nie do paragonu.</summary>
public sealed record SettledAdvanceDto(string Number, DateOnly IssuedOn, decimal Gross, IReadOnlyList<AdvancePart> Parts);

/// <summary>Wpłata w całości przesunięta do nagłówka ZD.</summary>
public sealed record SettledPaymentDto(DateOnly ReceivedOn, decimal Amount)
{
    public string? PaymentMethod { get; init; }
}

/// <summary>Co jednego klienta przesunięto z zamówienia do nagłówka ZD. Ten sam cień
/// zaliczki nie może stać się pokryciem drugi raz — na zamówieniu oraz na zestawieniu.</summary>
public sealed record AdvanceSettlementDto(IReadOnlyList<SettledAdvanceDto> Advances, IReadOnlyList<SettledPaymentDto> Payments)
{
    /// <summary>
    /// Shared empty settlement whose two totals are zero.
    /// </summary>
    public static readonly AdvanceSettlementDto None = new([], []);

    public decimal AdvancesGross => Advances.Sum(a => a.Gross);
    public decimal PaymentsGross => Payments.Sum(p => p.Amount);
}

public static class AdvanceRules
{
    /// <summary>Liczba dni przed otrzymaniem wpłaty, od której najwcześniej można wystawić fakturę zaliczkową.</summary>
    public const int EarliestDaysBeforePayment = 60;

    /// <summary>Do 15. dnia miesiąca następującego po miesiącu wpłaty.</summary>
    public static DateOnly Deadline(DateOnly receivedOn)
        => new DateOnly(receivedOn.Year, receivedOn.Month, 1).AddMonths(1).AddDays(14);

    /// <summary>Dzieli kwotę wpłaty na części wg pozycji zamówienia (stawka %, brutto). Największa
    /// część przyjmuje resztę, żeby części sumowały się co do grosza. Wpłata i wartość zamówienia
    /// nie muszą się zgadzać — wtedy pokrycie bywa mniejsze lub większe od brutto zamówienia.</summary>
    public static IReadOnlyList<AdvancePart> Split(decimal amount, IReadOnlyList<(decimal Rate, decimal Gross)> orderRates)
        => Split(amount, orderRates.Select(r => (r.Rate, "", r.Gross)).ToList());

    public static IReadOnlyList<AdvancePart> Split(
        decimal amount,
        IReadOnlyList<(decimal Rate, string Vat, decimal Gross)> orderRates)
    {
        // Pozycje o tej samej stawce i kodzie VAT sumujemy w jedną część.
        var uniform = orderRates
            .Where(r => r.Gross != 0)
            .GroupBy(r => (r.Rate, Vat: PrileNix.Contracts.Dictionaries.DictionaryRules.VatCodeOf(r.Vat, r.Rate)))
            .Select(g => (g.Key.Rate, g.Key.Vat, Gross: g.Sum(x => x.Gross)))
            .OrderByDescending(r => r.Gross)
            .ToList();
        var totalGross = uniform.Sum(r => r.Gross);
        // Zero-gross lines are already dropped, but grosses of opposite sign can still total zero.
        // Returning empty here avoids dividing by zero.
        if (uniform.Count == 0 || totalGross == 0) return [];

        var parts = uniform.Select(r => (r.Rate, r.Vat, DocumentCalculator.Round(amount * r.Gross / totalGross))).ToList();
        // The first part has the largest gross, so it takes the rounding remainder and the parts
        // sum exactly to the amount. With shares rounded to the grosz, 100 over three equal groups
        // gives 33.33 each, and the first becomes 33.34.
        parts[0] = (parts[0].Rate, parts[0].Vat, parts[0].Item3 + amount - parts.Sum(p => p.Item3));
        // VAT is taken out of the gross and net is the difference, so net plus VAT always equals
        // the part. For example, 123 at 23% gives 23 VAT and 100 net.
        return parts
            .Select(p => { var tax = DocumentCalculator.Round(p.Item3 * p.Rate / (100m + p.Rate)); return new AdvancePart(p.Rate, p.Item3 - tax, tax, p.Item3, p.Vat); })
            .ToList();
    }
}
