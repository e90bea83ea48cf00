namespace PrileNix.Finance.Contracts;

/// <summary>Keys of the compensation entity, its list, document type and print.</summary>
public static class CompensationLists
{
    /// <summary>
    /// Entity, DocumentType and Print share one string but are separate keys. The list key is the
    /// plural form.
    /// </summary>
    public const string Entity = "finance.compensation";
    public const string Compensations = "finance.compensations";
    public const string DocumentType = "finance.compensation";
    public const string Print = "finance.compensation";
}

/// <summary>The state of a compensation.</summary>
public enum CompensationStatus
{
    Active = 0,
    Withdrawn = 1
}
