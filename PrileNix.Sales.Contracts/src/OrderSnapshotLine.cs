using System.Text.Json.Serialization;

namespace PrileNix.Sales.Contracts;

/// <summary>
/// Immutable per-line snapshot stored inside an order document. Carries
/// price data only (no GTU metadata), so downstream services can
/// deserialize order snapshots without pulling the Sales.Core EF model.
///
/// JSON property names are pinned explicitly (instead of relying on the
/// <see cref="System.Text.Json.JsonNamingPolicy.CamelCase"/> policy the
/// project applies globally) so the seed JSON and any third-party tooling
/// can rely on stable PascalCase keys.
/// </summary>
public sealed record OrderSnapshotLine(
    [property: JsonPropertyName("Name")] string Name,
    [property: JsonPropertyName("Quantity")] decimal Quantity,
    [property: JsonPropertyName("NetPrice")] decimal NetPrice,
    [property: JsonPropertyName("NetValue")] decimal NetValue,
    [property: JsonPropertyName("VatRate")] decimal VatRate,
    [property: JsonPropertyName("VatValue")] decimal VatValue,
    [property: JsonPropertyName("GrossValue")] decimal GrossValue,
    [property: JsonPropertyName("VatCode")] string VatCode = "");
