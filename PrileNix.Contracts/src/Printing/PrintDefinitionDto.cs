using System.Collections.Generic;

namespace PrileNix.Contracts.Printing
{
    /// <summary>
    /// Kolumna raportu – klucz kolumny i klucz lokalizacji jej nagłówka.
    /// </summary>
    public sealed record PrintColumnDto(string Key, string LabelKey);

    /// <summary>
    /// A JSON body that omits a field keeps these defaults: logo shown, font size 9, no hidden
    /// columns.
    /// </summary>
    public sealed class PrintSettingsDto
    {
        public bool ShowLogo { get; set; } = true;
        public float FontSize { get; set; } = 9f;
        /// <summary>
        /// Engine is nullable; the engine names on offer come separately in
        /// PrintDefinitionDto.Engines.
        /// </summary>
        public string? Engine { get; set; }
        public string? FooterNote { get; set; }
        public List<string> HiddenColumns { get; set; } = new();
    }

    /// <summary>
    /// Definicja wydruku listy: kolumny, ustawienia wydruku i dostępne silniki.
    /// </summary>
    public sealed record PrintDefinitionDto(
        string Key,
        string TitleKey,
        IReadOnlyList<PrintColumnDto> Columns,
        PrintSettingsDto Settings,
        IReadOnlyList<string> Engines);
}
