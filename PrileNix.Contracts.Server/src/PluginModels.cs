/*
 * Plugins describe a settings form at startup. AddPluginSettings creates a
 * PluginSettingsRegistration, registers that instance as a singleton, and returns a builder whose
 * fluent calls change the same instance. So fields, secrets, ranges and rules added after the call
 * still appear when the registration is resolved. PluginSettingsValues reads the stored string
 * values back, using invariant-culture parsing and caller-supplied fallbacks.
 */
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Forms;
using PrileNix.Contracts.Settings;

namespace PrileNix.Contracts.Server;

/// <summary>Secret field exposed by a plugin.</summary>
/// <param name="Key">Stable plugin-facing secret key, for example `api_token`.</param>
/// <param name="LabelKey">Localization key shown in the settings form.</param>
public sealed record PluginSecretRegistration(string Key, string LabelKey)
{
    /// <summary>
    /// Set by the three-argument Secret overload; the two-argument overload leaves it null.
    /// </summary>
    public string? FileTypes { get; init; }
}

/// <summary>Server-side contract for a plugin settings form.</summary>
public sealed class PluginSettingsRegistration
{
    public required string Key { get; init; }
    public required string TitleKey { get; init; }
    /// <summary>Optional standard CRM permission.</summary>
    public string? Permission { get; init; }
    public List<ParameterDefinitionDto> Fields { get; } = [];
    public List<PluginSecretRegistration> Secrets { get; } = [];
    /// <summary>
    /// Filled by PluginSettingsBuilder.Number and keyed by field key; a null bound means that side
    /// is open.
    /// </summary>
    public Dictionary<string, (decimal? Min, decimal? Max)> Ranges { get; } = [];
    public List<PluginSettingsRule> Rules { get; } = [];
    /// <summary>Fields/values fixed in the test database.</summary>
    public Dictionary<string, string> TestDatabaseValues { get; } = [];
}

public sealed class PluginSettingsBuilder
{
    private PluginSettingsRegistration _registration;
    public PluginSettingsBuilder(PluginSettingsRegistration registration) => _registration = registration;
    public PluginSettingsBuilder Field(string key, string labelKey, ParameterType type = ParameterType.Text, string? defaultValue = null, IReadOnlyList<FormOptionDto>? options = null, string? optionsEndpoint = null)
    {
        _registration.Fields.Add(new(key, labelKey, type, defaultValue, options, optionsEndpoint));
        return this;
    }
    public PluginSettingsBuilder Number(string key, string labelKey, decimal defaultValue, decimal? min = null, decimal? max = null)
    {
        // The default is written as invariant-culture text, so 1.5m becomes "1.5" whatever the
        // server culture is. This matches how PluginSettingsValues.Number parses it back.
        Field(key, labelKey, ParameterType.Number, defaultValue.ToString(CultureInfo.InvariantCulture));
        // Assigning through the indexer means a repeated Number call with the same key replaces
        // the range. Fields, which uses Add, gets a second entry.
        _registration.Ranges[key] = (min, max);
        return this;
    }
    public PluginSettingsBuilder Secret(string key, string labelKey)
    {
        _registration.Secrets.Add(new(key, labelKey));
        return this;
    }

    public PluginSettingsBuilder Secret(string key, string labelKey, string fileTypes)
    {
        _registration.Secrets.Add(new(key, labelKey) { FileTypes = fileTypes });
        return this;
    }
    public PluginSettingsBuilder Rule(PluginSettingsRule rule)
    {
        _registration.Rules.Add(rule);
        return this;
    }
    public PluginSettingsBuilder FixedInTestDatabase(string key, string value)
    {
        // Assigning through the indexer means the last value given for a key wins.
        _registration.TestDatabaseValues[key] = value;
        return this;
    }
}

/// <summary>Typed accessor over stored plugin settings values.</summary>
public sealed class PluginSettingsValues
{
    public PluginSettingsValues(IReadOnlyDictionary<string, string> values) => All = values;
    public IReadOnlyDictionary<string, string> All { get; }
    public string? Text(string key) => All.GetValueOrDefault(key);
    /// <summary>
    /// A missing key gives null, which fails to parse and returns the fallback. NumberStyles.Float
    /// accepts a sign, a decimal point and an exponent, so "1e3" reads as 1000, but it does not
    /// accept thousands separators.
    /// </summary>
    public decimal Number(string key, decimal fallback = 0) =>
        decimal.TryParse(Text(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : fallback;
    /// <summary>
    /// Math.Round uses banker's rounding here, so "2.5" becomes 2 and "3.5" becomes 4. Results
    /// outside the int range throw OverflowException at the cast.
    /// </summary>
    public int Int(string key, int fallback = 0) => (int)Math.Round(Number(key, fallback));
    /// <summary>
    /// Only "true" or "false" parse, in any letter case; "1" or "yes" give the fallback.
    /// </summary>
    public bool Flag(string key, bool fallback = false) => bool.TryParse(Text(key), out var result) ? result : fallback;
}

public static class PluginSettingsServiceCollectionExtensions
{
    public static PluginSettingsBuilder AddPluginSettings(this Microsoft.Extensions.DependencyInjection.IServiceCollection services, string key, string titleKey, string? permission = null)
    {
        var registration = new PluginSettingsRegistration { Key = key, TitleKey = titleKey, Permission = permission };
        // The same object the builder changes is registered, not a copy, so the builder's later
        // calls are visible to consumers.
        services.AddSingleton(registration);
        return new PluginSettingsBuilder(registration);
    }
}
