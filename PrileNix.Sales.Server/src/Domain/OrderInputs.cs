using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// One incoming order line from a caller (a checkout, an editor): what to buy and at which
/// VAT rate.
/// </summary>
/// <param name="ProductId">The catalog item on the line.</param>
/// <param name="Quantity">How many of it.</param>
/// <param name="ListPrice">The price per unit before the line discount.</param>
/// <param name="VatRate">The VAT rate of the line.</param>
/// <param name="CustomFields">An optional JSON object with your own fields.</param>
public sealed record OrderLineInput(
  Guid ProductId,
  decimal Quantity,
  decimal ListPrice,
  decimal VatRate,
  string? CustomFields = null,
  string? Name = null,
  string? Description = null,
  decimal DiscountPercent = 0,
  bool Reserve = false,
  decimal? ReserveQuantity = null,
  string? VatCode = null,
  bool IsService = false)
{
  /// <summary>Extra discount on this line alone, in percent.</summary>
  public decimal LineDiscountPercent { get; init; }
  /// <summary>The kind of source the price was taken from.</summary>
  public string? PriceSourceKind { get; init; }
  /// <summary>Extra text for the price source.</summary>
  public string? PriceSourceText { get; init; }
  /// <summary>When set, the header discount does not lower this line.</summary>
  public bool NoHeaderDiscount { get; init; }
  /// <summary>When set, a later price run leaves this line alone.</summary>
  public bool PriceBinding { get; init; }
}

/// <summary>
/// The order-level terms a caller fills in when issuing an invoice or a delivery note from
/// an order: how the buyer pays, the price basis, the VAT calculation.
/// </summary>
public sealed record OrderTerms(
  string? CustomerOrderNumber,
  string? PaymentMethod,
  int PaymentTermDays,
  decimal DiscountPercent,
  PriceBasis Basis,
  VatCalculation Vat)
{
  /// <summary>No terms: 14 days over a bank transfer, prices without VAT.</summary>
  public static readonly OrderTerms Default = new(null, "Transfer", 14, 0, PriceBasis.Net, VatCalculation.LineSum);
  /// <summary>
  /// Which rate pair this order renders with — null means the policy default at the
  /// document date.
  /// </summary>
  public DocumentRate? Rate { get; init; }
  /// <summary>
  /// How the header discount combines with the per-line discounts.
  /// </summary>
  public DiscountCombination Discounts { get; init; }
}

/// <summary>
/// One line of a delivery note being issued against an order: how much of which order item
/// goes out now.
/// </summary>
public sealed record OrderQuantity(Guid ProductId, decimal Quantity);

/// <summary>
/// The shipment policy of a delivery note issued against an order — the percentage of each
/// item it may cover and whether it may go over the order. The caller brings the policy;
/// the rule lives next to the document it governs.
/// </summary>
public sealed record ShipmentRules(
  IReadOnlyDictionary<Guid, decimal> Percent,
  bool AllowOver = false)
{
  /// <summary>No partial rule: a delivery note may not go over its order.</summary>
  public static readonly ShipmentRules Exact = new(new Dictionary<Guid, decimal>());

  /// <summary>
  /// An item missing from the map yields 0, the default of decimal, instead of throwing, so a
  /// caller cannot tell an unlisted item from one set to 0 percent. Under Exact, whose map is
  /// empty, every item yields 0. The lookup reads the map as given; AllowOver is not consulted
  /// here, so any rule about going over the order lives with the caller.
  /// </summary>
  public decimal Of(Guid productId) => Percent.GetValueOrDefault(productId);
}
