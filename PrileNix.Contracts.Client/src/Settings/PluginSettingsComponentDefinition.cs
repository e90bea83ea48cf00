/*
 * Record describing a plugin settings component, its title key and optional permission.
 */
using Microsoft.AspNetCore.Components;

namespace PrileNix.Contracts.Client.Settings;

public sealed record PluginSettingsComponentDefinition(string Key, string TitleKey, Type ComponentType, string? Permission);
