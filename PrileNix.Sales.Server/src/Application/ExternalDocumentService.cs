/*
 * Registers a sales document issued outside the system, all inside one unitOfWork.ExecuteAsync
 * call. It checks that the supplied number is unused and the date is not in the future, loads the
 * optional customer, and for invoices checks a KSeF number against the company tax id and the
 * issue date. Lines go through DirectSaleService.PrepareLinesAsync and SalesCalculation with a
 * zero discount. SalesDocument.External then builds the document, product classification codes are
 * stamped on its lines, and the document is added to the context.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using static PrileNix.Sales.Contracts.SalesDocumentType;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Dokument wystawiony poza systemem: numer i data przychodzą z zewnątrz.
/// Od rejestracji dokument siedzi na kliencie i na liście jak każdy inny.
/// </summary>
public sealed class ExternalDocumentService(
    SalesDbContext db, IUnitOfWork unitOfWork, DirectSaleService sales, SalesCalculation calculation,
    IReferenceData dictionaries, ICompanyProfile company, IBusinessCalendar calendar)
{
    public Task<IssuedSalesDocument> RegisterAsync(ExternalDocumentRequest request, CancellationToken cancellationToken)
        => unitOfWork.ExecuteAsync(async ct =>
        {
            // The number is trimmed before the uniqueness check, so " FV/1 " and "FV/1" count as
            // the same number.
            var number = request.Number.Trim();
            if (await db.Documents.AnyAsync(d => d.Number == number, ct))
                throw new DomainException("document_number_taken", number);

            // The request field is nullable, but an external document cannot exist without its own
            // date.
            var day = request.IssueDate ?? throw new DomainException("document_date_required");
            // Today itself is allowed; only later days are rejected.
            if (day > calendar.Today) throw new DomainException("document_date_future");

            Customer? customer = null;
            if (request.CustomerId is { } customerId)
                customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct)
                    ?? throw new DomainException("customer_unknown");

            string? ksefNumber = null;
            if (request.Type == Invoice && !request.WithoutKsefNumber)
            {
                // Faktura niesie swój numer KSeF: poprawny, tego sprzedawcy
                // i nie wcześniejszy niż data wystawienia.
                var recorded = request.KsefNumber
                    ?? throw new DomainException("ksef_number_invalid", request.KsefNumber ?? "");
                // Validity is checked on the raw text, while the normalized form is stored and
                // used for the seller and date checks below.
                if (!KsefNumbers.IsValid(recorded)) throw new DomainException("ksef_number_invalid", request.KsefNumber ?? "");
                ksefNumber = KsefNumbers.Normalize(recorded);
                // Only ASCII digits of the company tax id are kept, so "123-456-78-90" becomes ten
                // digits. A profile without a ten-digit id skips the seller check.
                var ours = new string((await company.GetAsync(ct)).TaxId?.Where(char.IsAsciiDigit).ToArray() ?? []);
                if (ours.Length == 10
                    && KsefNumbers.SellerTaxId(ksefNumber) != ours)
                    throw new DomainException("ksef_number_other_seller", ksefNumber);
                // A KSeF number dated on the issue day passes; if no date can be read from it, the
                // check is skipped.
                if (KsefNumbers.Date(ksefNumber) is { } stamped && stamped < day)
                    throw new DomainException("ksef_number_before_issue", ksefNumber);
            }

            string? paymentMethod = null;
            if (!string.IsNullOrWhiteSpace(request.PaymentMethod))
                paymentMethod = (await dictionaries.EnsurePaymentMethodAsync(request.PaymentMethod, ct)).Code;

            var prepared = await sales.PrepareLinesAsync(request.Lines, day, ct);
            var defaults = await calculation.DefaultsAsync(ct);
            // An explicit price basis wins. Otherwise the default depends on the document type and
            // the customer's tax id, which is null when there is no customer.
            var basis = request.PriceBasis ?? defaults.For(request.Type, customer?.TaxId);
            var lines = prepared.Select(p => SalesCalculation.LineInput(p.Line, p.Product.Name, p.CustomFields, basis, 0m, defaults.Discounts)).ToList();

            // The issue moment is noon of the day in the business calendar, so its UTC value keeps
            // the same date for any offset under twelve hours.
            var issuedAt = calendar.StartOf(day).AddHours(12).ToUniversalTime();
            var document = SalesDocument.External(
                new DocumentHeader(number, request.Type, customer, issuedAt, day, null, paymentMethod, 0, basis, defaults.Vat, request.IssueDate),
                lines, ksefNumber, request.FiscalPrinterNumber, request.Notes);
            foreach (var line in document.Lines)
            {
                // Lines are matched to prepared products by ProductId, taking the first match.
                var codes = prepared.FirstOrDefault(p => p.Line.ProductId == line.ProductId)?.Product.Codes;
                if (codes is not null && !codes.IsEmpty)
                    line.StampCodes(codes.Gtu, codes.Cn, codes.Pkwiu, false);
            }

            // The document is only added here; no SaveChanges call appears in this method.
            db.Documents.Add(document);
            return new IssuedSalesDocument(document.Id, document.Number, document.NetTotal, document.GrossTotal);
        }, cancellationToken);
}
