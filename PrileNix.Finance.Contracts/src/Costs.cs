using PrileNix.Contracts;

namespace PrileNix.Finance.Contracts;

/// <summary>A cost document with everything its editor needs.</summary>
public sealed record CostDocumentDto(
    Guid Id,
    string Number,
    Guid? SupplierId,
    string SupplierName,
    string SupplierTaxId,
    string SupplierNumber,
    DateOnly IssueDate,
    DateOnly ReceivedDate,
    DateOnly VatPeriod,
    DateOnly DueDate,
    string PaymentMethod,
    string Description,
    Guid? PointOfSaleId,
    string PointOfSaleName,
    Guid? CategoryId,
    string CategoryName,
    IReadOnlyList<CostLineDto> Lines,
    decimal NetTotal,
    decimal VatTotal,
    decimal GrossTotal,
    decimal DeductibleVat,
    decimal CostAmount)
{
    public Guid? SettlementId { get; init; }

    /// <summary>
    /// Defaults to zero when left unset, which reads the same as nothing paid.
    /// </summary>
    public decimal Paid { get; init; }

    /// <summary>
    /// Defaults to false when left unset, so a document reads as not editable unless the sender
    /// sets it.
    /// </summary>
    public bool Editable { get; init; }

    /// <summary>
    /// May be null, so the form has to open a document with no attachment.
    /// </summary>
    public CostAttachmentDto? Attachment { get; init; }

    public string KsefNumber { get; init; }

    /// <summary>
    /// Defaults to false when left unset.
    /// </summary>
    public bool SplitPayment { get; init; }

    /// <summary>The proof the cost text carries — the form reads it back, so a manual invoice with no supplier number, or cleared proof, opens exactly as it was saved.</summary>
    public CostProofType Proof { get; init; }

    /// <summary>Where the cost came in from, when it came in from somewhere else.</summary>
    public string Source { get; init; }

    /// <summary>
    /// Read together with Source. This id is nullable, so a source can be named without one.
    /// </summary>
    public Guid? SourceId { get; init; }

    public string SourceNumber { get; init; }
}

/// <summary>The picklist data the cost form works with — the cost centres and the cost categories.</summary>
public sealed record CostChoicesDto(
    IReadOnlyList<CostCentreDto> CostCentres,
    IReadOnlyList<CostCategoryDto> Categories);

/// <summary>
/// Which of a group of cost documents to change, to what. A field the request leaves alone takes each document's
/// own answer — the edit changes what means changing, and touches nothing else.
/// </summary>
/// <remarks>
/// The documents are settled by their ids rather than by the list's filter: by the time the ask is answered the
/// list could have changed underneath it, and what the operator picked is what should be changed.
/// </remarks>
public sealed class ChangeCostsRequest
{
    /// <summary>The most documents one change may name — enough for a page of the list without putting an unbounded query behind one request.</summary>
    public const int MaxDocuments = 500;

    /// <summary>The cost documents, by id.</summary>
    public List<Guid> DocumentIds { get; set; } = [];

    /// <summary>Whether to change the VAT period — <see cref="VatPeriod"/> then holds where the documents are moved to.</summary>
    public bool ChangeVatPeriod { get; set; }

    /// <summary>The VAT period the documents are moved to.</summary>
    public DateOnly? VatPeriod { get; set; }

    /// <summary>Whether to change the date received — <see cref="ReceivedDate"/> then holds where the documents are moved to.</summary>
    public bool ChangeReceivedDate { get; set; }

    /// <summary>The date received the documents are moved to.</summary>
    public DateOnly? ReceivedDate { get; set; }

    /// <summary>Whether to change the cost category — <see cref="CategoryId"/> then names where the documents are moved to, and an empty one clears it.</summary>
    public bool ChangeCategory { get; set; }

    /// <summary>The cost category the documents are moved to — empty clears the category off them.</summary>
    public Guid? CategoryId { get; set; }

    /// <summary>Whether to change the payment method — <see cref="PaymentMethod"/> then holds what the documents are paid with.</summary>
    public bool ChangePaymentMethod { get; set; }

    /// <summary>The payment method the documents are paid with.</summary>
    public string? PaymentMethod { get; set; }

    /// <summary>Whether to change the point of sale — <see cref="PointOfSaleId"/> then names where the documents are moved to, and an empty one clears it.</summary>
    public bool ChangePointOfSale { get; set; }

    /// <summary>The point of sale the documents are moved to — empty clears the point of sale off them.</summary>
    public Guid? PointOfSaleId { get; set; }

    /// <summary>Whether the request changes anything — a request with no fields switched on changes nothing, and is refused rather than reworded into "saved".</summary>
    public bool AnyField => ChangeVatPeriod || ChangeReceivedDate || ChangeCategory || ChangePaymentMethod || ChangePointOfSale;
}
