namespace PrileNix.Mail.Server.Application;

/// <summary>Translation keys of the messages the mail automation actions fail with.</summary>
public static class MailTranslationKeys
{
    public const string TriggerWithoutMessage = "Mail.RuleAction.TriggerWithoutMessage";
    public const string MessageNotFound = "Mail.RuleAction.MessageNotFound";
    public const string RuleAssigneeRequired = "Mail.RuleAction.AssigneeRequired";
    public const string UnknownActionKey = "Mail.RuleAction.UnknownAction";
}
