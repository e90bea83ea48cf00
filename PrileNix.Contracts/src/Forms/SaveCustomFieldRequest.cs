using System.Collections.Generic;

namespace PrileNix.Contracts.Forms;

/// <summary><c>POST /api/v1/forms/fields</c> gövdesi. <see cref="Labels"/> sözlüğü locale-indekslidir.</summary>
public sealed class SaveCustomFieldRequest
{
    /// <summary>
    /// An omitted Key, Labels or Options yields an empty value, not null.
    /// </summary>
    public string Key { get; set; } = "";
    public Dictionary<string, string> Labels { get; set; } = new();
    public CustomFieldType Type { get; set; }
    public bool Required { get; set; }
    /// <summary>
    /// Defaults to true, so a body without IsActive saves an active field.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public List<FormOptionDto> Options { get; set; } = new();

    /// <summary>Seçim (optionset) için hangi tablo kümesinden.</summary>
    public string? Dictionary { get; set; }
}
