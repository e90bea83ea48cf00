using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Lists;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// A backstage section's pane. A tool component takes the <see cref="ListToolContext"/> as its
/// <see cref="ContextParameter"/> and may take an <c>EventCallback OnClose</c> to dismiss itself.
/// </summary>
public sealed class ListToolDefinition
{
    /// <summary>
    /// These strings are used as parameter names. A tool component must name its properties exactly
    /// Context and OnClose to receive them.
    /// </summary>
    public const string ContextParameter = "Context";
    public const string OnCloseParameter = "OnClose";

    public required string Key { get; init; }
    public required string LabelKey { get; init; }
    public string? Icon { get; init; }
    public int Order { get; init; }
    public string? Permission { get; init; }
    public required Type ComponentType { get; init; }
}
