using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrileNix.Contracts.Api;

/// <summary>
/// The shared wire format: camelCase, case-insensitive, enums as strings. Server and client use this
/// ONE instance, so there is exactly one definition of the protocol's JSON conventions.
/// </summary>
public static class ApiJson
{
    /// <summary>The converter-configured options — shared by the server's Minimal-APIs pipeline (via
    /// ConfigureHttpJsonOptions) and the client, so both can never drift apart.</summary>
    public static JsonSerializerOptions Configure(JsonSerializerOptions options)
    {
        // Enums travel by name, so renaming a TwoFactorMethod member changes the wire format.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// Web defaults supply camelCase and case-insensitive reading. Options lock on first use, so
    /// converters go in here.
    /// </summary>
    public static readonly JsonSerializerOptions Options =
        Configure(new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
