namespace PrileNix.Sales.Contracts;

// Enums travel and are stored by member name (JSON string enums, EF HasConversion<string>),
// so renaming a member changes the wire format and stored rows.

/// <summary>Whether document prices are entered net or gross.</summary>
public enum PriceBasis { Net, Gross }

/// <summary>
/// Sales document type. Issued types match the document codes in SalesDocumentTypes
/// (FV, PA, FZ, KFZ, FK, ZW, ZTF); Proforma is only registered as an external document and
/// Order is the type of an order draft.
/// </summary>
public enum SalesDocumentType
{
    Invoice,
    Receipt,
    AdvanceInvoice,
    AdvanceCorrection,
    Correction,
    ReceiptReturn,
    SyvarioRefund,
    Proforma,
    Order
}

/// <summary>Order workflow: Draft → Confirmed → PartiallyShipped → Closed | Invoiced; or Cancelled.</summary>
public enum SalesOrderStatus { Draft, Confirmed, PartiallyShipped, Closed, Invoiced, Cancelled }

/// <summary>Payment state of a document, as DocumentPaymentRules.StatusOf derives it.</summary>
public enum SalesPaymentStatus { None, Unpaid, PartiallyPaid, Paid, Overpaid, Overdue }

/// <summary>How long an order holds its reservation; None until it is confirmed.</summary>
public enum ReservationMode { None, Indefinite, Until }

/// <summary>
/// Reservation coverage of an order: Idle when it holds none, Satisfied when fully covered,
/// NeedsMore when short, Expired when short after its time limit.
/// </summary>
public enum OrderReservationState { None, Idle, Satisfied, NeedsMore, Expired }

/// <summary>Second factor of a portal account; None until the account is set up.</summary>
public enum PortalTwoFactor { None, Totp, Email, Sms }

/// <summary>Customer roles; a customer holds at least one. The bits are the ones the customer list's SQL reads.</summary>
[Flags]
public enum CustomerRoles
{
    None = 0,
    Supplier = 1,
    Recipient = 2,
    Other = 4,
    All = Recipient | Supplier | Other
}

public enum CustomerType { Local, Person }

/// <summary>VAT taxpayer status from the white list.</summary>
public enum CustomerVatStatus { NotChecked, Active, Exempt, NotRegistered, Removed }

/// <summary>How a line discount and the header discount combine (see DocumentCalculator.TotalDiscount).</summary>
public enum DiscountCombination { Multiplicative, Sum }

/// <summary>Why a document is corrected.</summary>
public enum CorrectionReason
{
    Return,
    Rebate,
    PriceError,
    QuantityError,
    VatRateError,
    CalculationError,
    NegotiatedPrice,
    InvalidForeignOperation,
    Other
}

public enum OrderHistoryAction { Edited, Reopened, ClosedShort, InvoiceUndone, ReservationNote, ReservationExpired }

public enum SalesMeasure { Net, Gross }

public enum SalesRankingSubject { Customers, Products }

public enum SalesComparison { None, PreviousPeriod, PreviousYear }

/// <summary>Whether removing an issued document deletes it or cancels it.</summary>
public enum DocumentRemovalMode { Delete, Cancel }
