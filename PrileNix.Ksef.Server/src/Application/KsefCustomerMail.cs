/*
 * Emails the customer once an invoice is accepted by KSeF, gated by the send_to_customer flag in
 * the ksef plugin settings. AcceptedAsync reads the sales document and the customer's contact
 * card. It then queues one Polish notification per documents address, carrying the amounts, due
 * date, KSeF number and company name, with the document's KSeF confirmation attached.
 */
using System.Globalization;
using PrileNix.Contracts.Logs;
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;

namespace PrileNix.Ksef.Server.Application;

public sealed class KsefCustomerMail(IPluginSettings settings, ISalesDocumentReader documents,
    ICustomerLookup customers, INotificationService notifications, ICompanyProfile company, ISystemLog? log = null)
{
    public async Task<bool> EnabledAsync(CancellationToken cancellationToken)
        => (await settings.GetAsync("ksef", cancellationToken)).Flag("send_to_customer");

    // Wiadomość na adres/y dokumentów z karty kontrahenta, osobno na każdy adres. Brak adresu nie jest
    // błędem — zostaje tylko ostrzeżenie w dzienniku systemowym.
    public async Task AcceptedAsync(Guid documentId, string ksefNumber, CancellationToken cancellationToken)
    {
        var detail = await documents.GetAsync(documentId, cancellationToken);
        // A missing document, or a document without a customer, ends the call silently with no log
        // entry.
        if (detail?.CustomerId is not { } customerId)
            return;
        var contact = await customers.GetContactAsync(customerId, cancellationToken);
        var address = contact?.DocumentsEmail;
        if (address is not { Length: > 0 })
        {
            log?.Write(new SystemLogEvent(SystemLogLevel.Warning, "ksef.customer", "Log.ksef.customer_no_email",
                detail.Number, detail.CustomerName) { Link = $"sales/documents/{documentId}" });
            return;
        }

        // Amounts are formatted with N2 in pl-PL, so 1234.5 is rendered as 1 234,50 with the
        // Polish group separator; a missing due date becomes "-".
        var culture = CultureInfo.GetCultureInfo("pl-PL");
        var info = await company.GetAsync(cancellationToken);
        // contact cannot be null here because the non-empty address came from it; each address
        // gets its own request, and all of them share the same Reference.
        foreach (var email in DocumentsEmails.Split(address))
            await notifications.EnqueueAsync(new NotificationRequest
            {
                Recipient = new NotificationRecipient(contact!.Name, email, null, null, customerId),
                Template = "ksef.invoice_for_customer",
                OnlyPreferredChannel = true,
                Language = "pl",
                Parameters = new Dictionary<string, string>
                {
                    ["number"] = detail.Number,
                    ["name"] = contact.Name,
                    ["gross"] = detail.GrossTotal.ToString("N2", culture),
                    ["topay"] = detail.ToPay.ToString("N2", culture),
                    ["due"] = detail.DueDate?.ToString("d", culture) ?? "-",
                    ["ksef"] = ksefNumber,
                    ["company"] = info.Name,
                },
                Attachments = [new NotificationAttachment("ksef.confirmation", documentId)],
                Reference = "ksef.customer:" + detail.Number,
            }, cancellationToken);
    }
}
