using System.Globalization;
using System.Text.Json;
using PrileNix.Contracts.Logs;

namespace PrileNix.Infrastructure.Logs;

/// <summary>Turns the added properties of an entry into JSON for storage.</summary>
public static class SystemLogProperties
{
    /// <summary>JSON of the set, or <c>null</c> — with secrets masked by name and in values, and each value capped.</summary>
    public static string? Json(IEnumerable<KeyValuePair<string, object?>>? properties)
    {
        // Both a null set and an empty set give null.
        if (properties is null)
        {
            return null;
        }

        var values = new Dictionary<string, string?>();
        foreach (var (name, value) in properties)
        {
            // At most 50 properties are kept, and the rest are dropped.
            if (values.Count >= 50)
            {
                break;
            }

            // A secret-named property is masked whatever its value. A repeated name keeps its last
            // value.
            values[name] = SystemLogStore.IsSecretName(name)
                ? "***"
                : SystemLogStore.Cap(SystemLogStore.MaskText(
                    Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""), 1000);
        }

        return values.Count == 0 ? null : SystemLogStore.Cap(
            JsonSerializer.Serialize(values), 8000);
    }
}
