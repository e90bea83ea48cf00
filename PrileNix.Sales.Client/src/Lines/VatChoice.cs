using PrileNix.Contracts.Client;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client.Lines;

/// <summary>Вариант меню ставки НДС строки чека — подпись и ставка из справочника ставок; код — стабильный идентификатор.</summary>
public sealed record VatChoice(string Code, string Label, decimal Rate, VatRateKind Kind = VatRateKind.Standard, string? ExemptionBasis = null)
{
    /// <summary>Варианты ставок, действующие на сегодня, строятся из справочника ставок — без пересборки приложения.</summary>
    public static async Task<List<VatChoice>> LoadAsync(IApiClient api, Microsoft.Extensions.Localization.IStringLocalizer localizer)
    {
        // This is the device's local date, so which rates count as valid follows the browser clock
        // and time zone.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Rates not valid today are dropped, so a stored line whose rate has since lapsed finds no
        // matching choice in this list.
        return (await api.GetAsync<List<VatRateDto>>("api/dictionaries/vat-rates")).Where(r => r.IsValidOn(today)).Select(r => new VatChoice(r.Code, FormText.Pick(localizer, r.Names, null, r.Code), r.Rate, r.Kind, r.ExemptionBasis)).ToList();
    }

    /// <summary>Код вида НДС строки чека — сохранённый, либо выведенный из ставки устаревшего документа; мерилом освобождения всегда служит код.</summary>
    public static string CodeOf(SalesOrderLineRequest line) => DictionaryRules.VatCodeOf(line.VatCode, line.VatRate);
}
