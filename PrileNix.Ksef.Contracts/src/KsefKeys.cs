namespace PrileNix.Ksef.Contracts;

/// <summary>
/// System keys of the KSeF integration configuration in the settings store.
/// </summary>
public static class KsefKeys
{
    /// <summary> Settings group of the integration. </summary>
    public const string Settings = "ksef";
    /// <summary> Waiting for related documents configuration. </summary>
    public const string WaitingForRelated = "ksef_waiting_related";
    /// <summary> Whether documents are sent to KSeF automatically. </summary>
    public const string AutoSend = "auto_send";
    /// <summary> The earliest issue date accepted for sending. </summary>
    public const string SendFrom = "send_from";
    /// <summary> How far back an import looks, in days. </summary>
    public const string ImportDays = "import_days";
    /// <summary> The group notified about the integration's events. </summary>
    public const string NotifyGroup = "notify_group";
    /// <summary> Which KSeF environment the integration talks to. </summary>
    public const string Environment = "environment";
    /// <summary> Whether personal data is masked in test submissions. </summary>
    public const string Anonymize = "test_anonymize";
    /// <summary> The NIP used in the test environment. </summary>
    public const string TestNip = "test_nip";
    /// <summary> Whether the lighthouse classification is sent. </summary>
    public const string TestLighthouse = "test_lighthouse";
    /// <summary> The lighthouse reporting number of reports already sent. </summary>
    public const string LighthouseReported = "lighthouse";
    /// <summary> The custom order reference, sent instead of the system number. </summary>
    public const string CustomerOrderNumber = "customer_order_number";
    /// <summary> Whether invoice lines carry their product description. </summary>
    public const string LineDescriptions = "line_descriptions";
    /// <summary> Whether the document notes go into the general additional text. </summary>
    public const string DocumentNotes = "document_notes";

    /// <summary> The job sending documents to the Ministry. </summary>
    public const string SendJob = "ksef.send";

    /// <summary> The job importing purchase invoices from the Ministry. </summary>
    public const string ImportJob = "ksef.import";

    /// <summary> The job fetching UPO confirmations and checking refreshed sessions. </summary>
    public const string StatusJob = "ksef.status";

    /// <summary> The message template sent about a status change. </summary>
    public const string StatusTemplate = "ksef.status_changed";

    /// <summary> The optional template sent when the Ministry rejects a submission. </summary>
    public const string RejectedTemplate = "ksef.rejected";

    /// <summary> The optional template sharing the invoice with the customer's own channels. </summary>
    public const string CustomerInvoiceTemplate = "ksef.invoice_for_customer";

    /// <summary> Whether the accepted invoice is shared with the customer automatically. </summary>
    public const string SendToCustomer = "send_to_customer";

    /// <summary> The custom template of the confirmation print. </summary>
    public const string ConfirmationPrint = "ksef.confirmation";

    /// <summary> The custom template of the invoice print. </summary>
    public const string InvoicePrint = "ksef.invoice";

    /// <summary> The custom template of the received purchase print. </summary>
    public const string PurchasePrint = "ksef.purchase";

    /// <summary> Whether the invoice print goes to an external system. </summary>
    public const string CustomerPrint = "customer_print";

    /// <summary> The PEM for the offline certificate. </summary>
    public const string OfflineCertificate = "offline_certificate";

    /// <summary> The PEM for the offline key. </summary>
    public const string OfflineKey = "offline_key";

    /// <summary> The password of the offline key, when it is protected. </summary>
    public const string OfflineKeyPassword = "offline_key_password";

    /// <summary> How the integration signs in: by token or by certificate. </summary>
    public const string AuthMethod = "auth_method";

    /// <summary> Signing in with the KSeF token. </summary>
    public const string AuthByToken = "token";

    /// <summary> Signing in with the qualified electronic signature. </summary>
    public const string AuthByCertificate = "certificate";

    /// <summary> The PEM of the certificate signing the session signature. </summary>
    public const string AuthCertificate = "auth_certificate";

    /// <summary> The PEM of its private key. </summary>
    public const string AuthKey = "auth_key";

    /// <summary> The password of the key, when it is protected. </summary>
    public const string AuthKeyPassword = "auth_key_password";

    /// <summary> The KSeF token the integration signs in with. </summary>
    public const string Token = "token";

    /// <summary> The widget reporting KSeF availability on the dashboard. </summary>
    public const string StatusWidget = "ksef.status";

    /// <summary> The submissions sent to the MF. </summary>
    public const string SubmissionEntity = "ksef.submission";

    /// <summary> The list group with all submissions to the MF. </summary>
    public const string Submissions = "ksef.submissions";

    /// <summary> The imported purchase invoices. </summary>
    public const string PurchaseEntity = "ksef.purchase";

    /// <summary> The list group with the imported purchase invoices. </summary>
    public const string Purchases = "ksef.purchases";

    /// <summary> How many times a submission is sent before it needs a manual push. </summary>
    public const int MaxAttempts = 8;
}
