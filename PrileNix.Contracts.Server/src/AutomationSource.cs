namespace PrileNix.Contracts.Server;

/// <summary>An event source the automation platform watches — the payment register, work tasks, a customer's departure date.</summary>
/// <param name="Key">Stable identifier, equal to the source's JS module entry point: <c>payment-registry</c>, <c>work-task</c>.</param>
/// <param name="TitleKey">Translation key of the source's sidebar title.</param>
/// <param name="FieldKeys">Translation keys of the fields the source can offer to conditions and actions.</param>
public sealed record AutomationSource(string Key, string TitleKey, IReadOnlyList<string> FieldKeys);
