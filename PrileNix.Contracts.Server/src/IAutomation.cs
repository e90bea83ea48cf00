namespace PrileNix.Contracts.Server;

/// <summary>Announces an automation event to every handler of an available plugin.</summary>
public interface IAutomationEvents
{
    Task RaiseAsync(AutomationEvent automationEvent, CancellationToken cancellationToken);
}

/// <summary>Reacts to automation events (e.g. task rules).</summary>
public interface IAutomationHandler
{
    Task HandleAsync(AutomationEvent automationEvent, CancellationToken cancellationToken);
}

/// <summary>Actions a plugin lets automation rules run on events of its sources.</summary>
public interface IAutomationActions
{
    IReadOnlyList<AutomationActionDefinition> Definitions { get; }

    /// <summary>The values the action may be given; empty when it takes free text or none.</summary>
    Task<IReadOnlyList<AutomationActionOption>> OptionsAsync(string actionKey, CancellationToken cancellationToken);

    Task RunAsync(string actionKey, string? value, AutomationEvent automationEvent, Guid? assigneeUserId, CancellationToken cancellationToken);
}

/// <summary>Past events of a source, so a rule can be run over what already happened.</summary>
public interface IAutomationHistory
{
    bool Supports(string source);

    /// <summary>Events of <paramref name="source"/> after <paramref name="since"/>, oldest first.</summary>
    IAsyncEnumerable<AutomationEvent> EventsAsync(string source, DateTimeOffset since, CancellationToken cancellationToken);
}

/// <summary>An action offered to rules of the given sources.</summary>
/// <param name="Key">Stable action key.</param>
/// <param name="TitleKey">Translation key of the action's title.</param>
/// <param name="Sources">Keys of the automation sources the action can run on.</param>
/// <param name="HasValue">Whether the action takes a value.</param>
public sealed record AutomationActionDefinition(string Key, string TitleKey, IReadOnlyList<string> Sources, bool HasValue);

/// <summary>One value an action may be given.</summary>
public sealed record AutomationActionOption(string Value, string Label);
