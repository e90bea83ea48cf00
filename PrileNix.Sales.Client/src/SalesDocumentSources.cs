using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Client;

/// <summary>Field limits of an external document, the ones ExternalDocumentRequestValidator checks.</summary>
public static class SalesDocumentSources
{
    public const int MaxNumber = 32;
    public const int MaxNotes = SalesDocumentNotes.MaxLength;
}
