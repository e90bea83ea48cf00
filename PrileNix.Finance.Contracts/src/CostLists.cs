namespace PrileNix.Finance.Contracts;

/// <summary>
/// Klucze encji i list ewidencji kosztów oraz ograniczenia załączników.
/// </summary>
public static class CostLists
{
    /// <summary>Klucz encji kosztu.</summary>
    public const string CostEntity = "finance.cost";

    /// <summary>Lista ewidencji kosztów.</summary>
    public const string Costs = "finance.costs";

    /// <summary>Typ dokumentu kosztu.</summary>
    public const string DocumentType = "finance.cost";

    /// <summary>Klucz widgetu kosztów.</summary>
    public const string Widget = "finance.costs";

    /// <summary>Maksymalny rozmiar załącznika kosztu (5 MB).</summary>
    public const int MaxAttachmentBytes = 5 * 1024 * 1024;

    /// <summary>Dozwolone Content-Type załącznika: PDF oraz zdjęcia JPEG/PNG.</summary>
    public static readonly IReadOnlyList<string> AttachmentTypes =
    [
        "application/pdf", "image/jpeg", "image/png",
    ];
}
