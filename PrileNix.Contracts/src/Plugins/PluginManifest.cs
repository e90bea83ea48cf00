using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PrileNix.Contracts.Plugins;

/// <summary>
/// Манифест плагина — что он есть, чего требует и какой частью живёт.
/// </summary>
public sealed record PluginManifest
{
    /// <summary>Глобальный Id (<c>Plugin.&lt;Name&gt;</c>); <c>"core"</c> — ядро.</summary>
    public required string Id { get; init; }

    /// <summary>Имя в интерфейсе.</summary>
    public string Name { get; init; } = "";

    /// <summary>Версия плагина.</summary>
    public string Version { get; init; } = "1.0.0";

    /// <summary>О чём плагин; своими словами на других языках — <see cref="Descriptions"/>.</summary>
    public string Description { get; init; } = "";

    /// <summary>Описания плагина по языкам.</summary>
    public IReadOnlyDictionary<string, string> Descriptions { get; init; }
        = new Dictionary<string, string>();

    /// <summary>Описание на языке <paramref name="language"/> — своё, если есть
    /// (<see cref="Descriptions"/>), иначе <see cref="Description"/>.</summary>
    public string DescriptionIn(string language)
        => Descriptions.TryGetValue(language, out var own) ? own : Description;

    /// <summary>Id плагинов, без которых этот не работает.</summary>
    public IReadOnlyList<string> Dependencies { get; init; } = Array.Empty<string>();

    /// <summary>Включён ли плагин по умолчанию.</summary>
    public bool EnabledByDefault { get; init; } = true;

    /// <summary>Платный ли плагин.</summary>
    public bool RequiresLicense { get; init; }

    /// <summary>
    /// Где живёт — app или portal: пусто — везде.
    /// </summary>
    public string? Host { get; init; }

    /// <summary>Как плагин распространяется (см. <see cref="GoesTo"/>).</summary>
    [JsonConverter(typeof(JsonStringEnumConverter<PluginDistribution>))]
    public PluginDistribution Distribution { get; init; } = PluginDistribution.Shared;

    /// <summary>У кого стоит <see cref="PluginDistribution.Dedicated"/>, — клиенты (без учёта регистра).</summary>
    public IReadOnlyList<string> Customers { get; init; } = Array.Empty<string>();

    /// <summary>Что ему нужно, кроме плагинов.</summary>
    public IReadOnlyDictionary<string, string> Requires { get; init; }
        = new Dictionary<string, string>();

    /// <summary>Идёт ли плагин клиенту <paramref name="customerKey"/>: <see cref="PluginDistribution.Internal"/> —
    /// только издателю, <see cref="PluginDistribution.Dedicated"/> — только клиентам из <see cref="Customers"/>,
    /// остальные — всем.</summary>
    public bool GoesTo(string? customerKey, bool publisher) => Distribution switch
    {
        PluginDistribution.Internal => publisher,
        PluginDistribution.Dedicated => !string.IsNullOrEmpty(customerKey)
            && Customers.Contains(customerKey, StringComparer.OrdinalIgnoreCase),
        _ => true,
    };

    /// <summary>Серверная часть плагина.</summary>
    public PluginServerManifest? Server { get; init; }

    /// <summary>Фрагмент клиентской сборки для приложения сотрудника.</summary>
    public PluginClientManifest? Client { get; init; }

    /// <summary>Фрагмент клиентской сборки для клиентского приложения.</summary>
    public PluginClientManifest? Portal { get; init; }

    /// <summary>Id ядра.</summary>
    public const string CoreId = "core";
}
