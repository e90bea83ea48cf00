namespace PrileNix.Ksef.Contracts;

/// <summary> The shared vocabulary of the sales side of KSeF. </summary>
public static class KsefSaleKeys
{
    /// <summary> The entity behind a read-only sales document. </summary>
    public const string Entity = "ksef.sale";

    /// <summary> The list of all KSeF received sales documents. </summary>
    public const string List = "ksef.sales";

    /// <summary> The combined template of the sales document print. </summary>
    public const string Print = "ksef.sale-invoice";

    /// <summary> Where a document created from KSeF comes from. </summary>
    public const string Source = "KSeF";

    /// <summary> The job fetching documents from the MF. </summary>
    public const string FetchJob = "ksef.sales";

    /// <summary> The default point at which an imported document counts as imported. </summary>
    public const string Mode = "sales_mode";

    /// <summary> What the lines of imported invoices hold. </summary>
    public const string Items = "sales_items";

    /// <summary> Whether unknown invoice lines become new products. </summary>
    public const string CreateProducts = "sales_create_products";

    /// <summary> Whether created products lend their prices to imported invoices. </summary>
    public const string ProductPrice = "sales_product_price";

    /// <summary> The category created products are placed in, when there is one. </summary>
    public const string ProductCategory = "sales_product_category";

    /// <summary> The prefix of created products. </summary>
    public const string ProductPrefix = "sales_product_prefix";

    /// <summary> The prefix used when none is set. </summary>
    public const string DefaultPrefix = "KS";

    /// <summary> Whether one invoice is counted as a consumer card for every quantity. </summary>
    public const string ConsumerCards = "sales_consumer_cards";

    /// <summary> Whether documents are fetched on their own. </summary>
    public const string AutoFetch = "sales_auto_fetch";

    /// <summary> How far back a search may reach, in days. </summary>
    public const int MaxQueryDays = 90;

    /// <summary> How far one request may span, in days. </summary>
    public const int MaxPeriodDays = 1100;
}

/// <summary> What the lines of imported sales invoices hold. </summary>
public enum KsefSaleItems
{
    /// <summary> Plain text taken from the invoice. </summary>
    Text,

    /// <summary> Products matched, or created, in the catalogue. </summary>
    Products
}

/// <summary> At which point of its life a sales document counts as imported. </summary>
public enum KsefSaleMode
{
    /// <summary> Everything is copied, with the tax periods they fall into already closed. </summary>
    History,

    /// <summary> Only documents not yet reflected in accounting entries. </summary>
    Settled
}

/// <summary> Where a sales document stands. </summary>
public enum KsefSaleStatus
{
    /// <summary> Listed from the MF but not looked at yet. </summary>
    New,

    /// <summary> Copied into the system. </summary>
    Imported,

    /// <summary> Deliberately left out by the user. </summary>
    Skipped,

    /// <summary> Present in the system under the same number already. </summary>
    InSystem,

    /// <summary> Not supported here. </summary>
    Unsupported
}

/// <summary> How a line of an imported invoice was turned into a catalogue product. </summary>
public enum KsefSaleMatch
{
    /// <summary> Not matched to anything; a plain text line. </summary>
    None,

    /// <summary> Found by its barcode. </summary>
    Barcode,

    /// <summary> Found by its code. </summary>
    Code,

    /// <summary> Found by a rule the user taught the system. </summary>
    Rule,

    /// <summary> Found by its name. </summary>
    Name
}

/// <summary> What a line of an imported invoice becomes. </summary>
public enum KsefSaleLineAction
{
    /// <summary> Kept as plain text. </summary>
    Text,

    /// <summary> Linked to an existing product. </summary>
    Product,

    /// <summary> A new product is created and linked. </summary>
    Create
}
