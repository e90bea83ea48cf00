using Microsoft.EntityFrameworkCore;

using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

// ─── въвеждане от услугите (ISalesDocumentIssuer) ────────────────────────
//
// Квитанция или фактура за услуга се издава и записва в една транзакция;
// платежен ред тук не се създава.
internal sealed partial class SalesDocumentIssuer(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    INumberSequence numbers,
    IReferenceData dictionaries,
    IBusinessCalendar calendar,
    DocumentPoints points,
    TimeProvider clock) : ISalesDocumentIssuer
{
    public Task<IssuedSalesDocument> IssueServiceAsync(ServiceDocumentRequest request,
        CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // контрагентът трябва да е активен и да е получател.
            Customer? customer = null;
            if (request.CustomerId is { } customerId)
            {
                // An inactive customer counts as unknown.
                customer = await db.Customers.AsNoTracking()
                    .SingleOrDefaultAsync(c => c.Id == customerId && c.IsActive, ct)
                    ?? throw new DomainException("customer_unknown");
                if (!customer.IsRecipient)
                    throw new DomainException("customer_not_recipient");
            }

            // посочената точка трябва да съществува.
            PointOfSale point;
            if (request.PointOfSaleId is { } pointId)
            {
                point = await db.PointsOfSale.AsNoTracking()
                    .SingleOrDefaultAsync(p => p.Id == pointId, ct)
                    ?? throw new DomainException("point_of_sale_unknown");
            }
            else
            {
                // без посочена точка я определя DocumentPoints.
                point = await points.RequireAsync(null, null, false, ct);
            }
            // Checked for both an explicit and an automatically chosen point.
            point.EnsureIssues(request.Type);

            // начин на плащане: посоченият. При платена сума без посочен
            // начин — този на контрагента; без него — „В брой“.
            string? method = null;
            if (!string.IsNullOrWhiteSpace(request.PaymentMethod))
            {
                method = (await dictionaries.EnsurePaymentMethodAsync(request.PaymentMethod, ct)).Code;
            }
            if (request.PaidAmount > 0)
            {
                // The fallback code only decides whether a counter payment is allowed; the header
                // still gets the stated method, or null when none was given.
                string code = method ?? customer?.PaymentMethod ?? "Cash";
                PaymentKind? kind = (await dictionaries.GetPaymentMethodsAsync(ct))
                    .FirstOrDefault(m => m.Code == code)?.Kind;
                // A code missing from the dictionary gives a null kind and is rejected the same
                // way as a non-counter method.
                if (kind is not (PaymentKind.Cash or PaymentKind.Card))
                    throw new DomainException("payment_method_not_at_counter");
            }

            // ставките по ДДС се определят към днешна дата.
            var today = calendar.Today;
            var rates = await dictionaries.GetVatRatesAsync(ct);
            // The resolved list keeps the order of request.Lines; the lines below pick their rate
            // by the same index i, so it must not be filtered or reordered.
            var resolved = request.Lines.Select(l => ReferenceDataExtensions.ResolveVatRate(rates, l.VatCode, l.VatRate, today)).ToList();

            // The same instant is used for the number and the header.
            var issuedAt = clock.GetUtcNow();
            // Receipts and invoices have separate sequences, numbered per point code.
            var number = await numbers.NextAsync(request.Type == SalesDocumentType.Receipt
                ? "sales.receipt" : "sales.invoice",
                new NumberingContext { PointOfSale = point.Code }, issuedAt, ct);

            var header = new DocumentHeader(number, request.Type, customer, issuedAt, today, point, method,
                request.PaidAmount,
                PriceBasis.Net, VatCalculation.LineSum, null, null, 0m)
            {
                // „От дата ... до дата ...“ и „Дата на продажба/на плащане“
                // се попълват само при фактура (т.18.2); при квитанция
                // остават празни (т.18.1).
                PeriodFrom = Invoiced(request) ? request.PeriodFrom : null,
                PeriodTo = Invoiced(request) ? request.PeriodTo : null,
                SoldOn = Invoiced(request) ? request.PeriodTo : null
            };
            // линиите са без отстъпки.
            var document = SalesDocument.IssueForService(header,
                request.Lines.Select((l, i) => new DocumentLineInput(l.ProductId, l.Name, l.Quantity, l.NetPrice,
                    resolved[i].Rate, null, null, 0m, VatCode: resolved[i].Code)).ToList(),
                request.SourceType, request.SourceId, request.SourceNumber, request.OffsetSettlementIds);

            // Only added here; it is written when the unit of work completes, and any
            // DomainException above leaves nothing stored.
            db.Documents.Add(document);
            return new IssuedSalesDocument(document.Id, document.Number, document.NetTotal, document.GrossTotal);
        }, cancellationToken);

    /// <summary>Only an invoice states the sale date and the period; a receipt leaves them empty.</summary>
    private static bool Invoiced(ServiceDocumentRequest request) => request.Type == SalesDocumentType.Invoice;
}
