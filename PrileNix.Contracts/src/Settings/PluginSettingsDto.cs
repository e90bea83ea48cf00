/*
 * Shapes for reading and saving a plugin's settings, and for a year's working calendar. A read
 * returns field definitions, values, secret status and a Version; a save sends values with a
 * Version.
 */
using PrileNix.Contracts.Plugins;

namespace PrileNix.Contracts.Settings;

public sealed record PluginSettingsDto(
    string Key,
    string TitleKey,
    IReadOnlyList<ParameterDefinitionDto> Fields,
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyList<SecretStatusDto> Secrets,
    uint Version,
    DateTimeOffset? UpdatedAt,
    string? UpdatedBy)
{
    /// <summary>
    /// Empty unless set at creation.
    /// </summary>
    public IReadOnlyList<string> LockedFields { get; init; } = [];
}

public sealed class SavePluginSettingsRequest
{
    public Dictionary<string, string> Values { get; set; } = [];
    public uint Version { get; set; }
}

public sealed record DayOffDto(DateOnly Date, string Name);

public sealed record WorkingCalendarDto(
    int Year,
    IReadOnlyList<DateOnly> PublicHolidays,
    IReadOnlyList<DayOffDto> DaysOff);
