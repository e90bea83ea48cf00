namespace PrileNix.Ksef.Contracts;

/// <summary>
/// How one line of an invoice is to be turned into the system.
/// </summary>
public sealed class KsefSaleLineChoice
{
    /// <summary> The line's position in the invoice. </summary>
    public int Index { get; set; }

    /// <summary> What the line becomes. </summary>
    public KsefSaleLineAction Action { get; set; }

    /// <summary> The product an existing one is linked to. </summary>
    public Guid? ProductId { get; set; }
}

/// <summary>
/// What the user decided about one invoice fetched from KSeF.
/// </summary>
public sealed class KsefSaleImportRequest
{
    /// <summary> At which point of its life the document counts as imported. </summary>
    public KsefSaleMode Mode { get; set; }

    /// <summary> What the lines of the invoice become. </summary>
    public KsefSaleItems Items { get; set; }

    /// <summary> The document number; left empty, one is drawn. </summary>
    public string? Number { get; set; }

    /// <summary> Whether a customer is created from the buyer named on the invoice. </summary>
    public bool CreateCustomer { get; set; } = true;

    /// <summary> The explicitly chosen customer. </summary>
    public Guid? CustomerId { get; set; }

    /// <summary> How each line is to be imported. </summary>
    public List<KsefSaleLineChoice> Lines { get; set; } = [];

    /// <summary> Whether unknown lines become new products. </summary>
    public bool CreateProducts { get; set; }
}

/// <summary>
/// The query behind a KSeF search.
/// </summary>
public sealed class KsefSaleFetchRequest
{
    /// <summary> The first issue date asked about. </summary>
    public DateOnly From { get; set; }

    /// <summary> The last issue date asked about. </summary>
    public DateOnly To { get; set; }
}

/// <summary>
/// The invoice a fetched document produced.
/// </summary>
public sealed record KsefSaleImportedDto(Guid DocumentId, string DocumentNumber);
