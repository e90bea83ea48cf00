using PrileNix.Domain;
using PrileNix.Finance.Contracts;

namespace PrileNix.Finance.Server.Domain;

/// <summary>
/// Daty rejestru kosztów: wystawienia, wpływu, okresu VAT oraz płatności.
/// </summary>
public sealed record CostDates(DateOnly IssueDate, DateOnly ReceivedDate, DateOnly VatPeriod, DateOnly DueDate);

/// <summary>
/// Dokument kosztowy Księgowości — nasz rejestr kosztów: rachunek, faktura zakupu
/// albo wpis ręczny. <see cref="CostDocument.Proof"/> mówi, co to jest; rachunek nie
/// jest notą kredytową. Dokument z ewidencji wydatków ma <see cref="Source"/>.
/// </summary>
public sealed class CostDocument : AggregateRoot
{
    private readonly List<CostLine> _lines = [];

    private CostDocument()
    {
    }

    /// <summary>Numer dokumentu.</summary>
    public string Number { get; private set; } = "";
    /// <summary>Identyfikator dokumentu źródłowego.</summary>
    public Guid? SourceId { get; private set; }
    public string? SupplierTaxId { get; private set; }
    public string SupplierName { get; private set; } = "";
    public string SupplierNumber { get; private set; } = "";
    public Guid? SupplierId { get; private set; }
    public DateOnly IssueDate { get; private set; }
    public DateOnly ReceivedDate { get; private set; }
    public DateOnly VatPeriod { get; private set; }
    public DateOnly DueDate { get; private set; }
    public string? PaymentMethod { get; private set; }
    public string? Description { get; private set; }
    public Guid? PointOfSaleId { get; private set; }
    public string? PointOfSaleName { get; private set; }
    public Guid? CategoryId { get; private set; }
    public string? CategoryName { get; private set; }
    public decimal NetTotal { get; private set; }
    public decimal VatTotal { get; private set; }
    public decimal GrossTotal { get; private set; }
    /// <summary>VAT odliczony (suma z wierszy).</summary>
    public decimal DeductibleVat { get; private set; }
    public decimal CostAmount { get; private set; }
    public Guid? SettlementId { get; private set; }
    public IReadOnlyList<CostLine> Lines
        => NumberedLines.InOrder(_lines);

    /// <summary>Numer KSeF faktury; null = brak.</summary>
    public string? KsefNumber { get; private set; }
    /// <summary>Co to za dowód. Rachunek nie jest notą kredytową.</summary>
    public CostProofType Proof { get; private set; }

    public void SetProof(CostProofType proof) => Proof = proof;

    /// <summary>Podzielona płatność.</summary>
    public bool SplitPayment { get; private set; }

    public void SetSplitPayment(bool splitPayment) => SplitPayment = splitPayment;
    /// <summary>Źródło (<see cref="AccountingLinks"/>) i numer TAMTEGO dokumentu — dowód pochodzenia.</summary>
    public string? Source { get; private set; }
    public string? SourceNumber { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public string? CreatedBy { get; private set; }
    public uint Version { get; private set; }

    /// <summary>Rejestruje koszt.</summary>
    public static CostDocument Register(
        string number,
        CostSupplier supplier,
        string supplierNumber,
        CostDates dates,
        string? paymentMethod,
        string? description,
        CostAllocation allocation,
        IReadOnlyList<CostLineRequest> lines,
        string? ksefNumber,
        string? user,
        DateTimeOffset now)
    {
        var document = new CostDocument { Number = Guard.NotEmpty(number, nameof(Number)) };
        // A blank KSeF number is stored as null. Only Register sets this value.
        document.KsefNumber = string.IsNullOrWhiteSpace(ksefNumber) ? null : ksefNumber.Trim();
        document.CreatedAt = now;
        document.CreatedBy = user;
        document.Change(supplier, supplierNumber, dates, paymentMethod, description, allocation, lines);
        return document;
    }

    /// <summary>
    /// Edycja rejestru: dostawca, daty, płatność, opis, przypisanie i wiersze.
    /// Numer dokumentu i numer KSeF się nie zmieniają.
    /// </summary>
    public void Change(CostSupplier supplier,
        string supplierNumber,
        CostDates dates,
        string? paymentMethod,
        string? description,
        CostAllocation allocation,
        IReadOnlyList<CostLineRequest> lines)
    {
        // Both checks run before any field is assigned, so a call rejected here leaves the
        // document unchanged.
        if (lines.Count == 0)
        {
            throw new DomainException("cost_lines_required");
        }

        // The received and due dates may equal the issue date but may not precede it. The VAT
        // period is not compared with any date.
        if (dates.ReceivedDate < dates.IssueDate || dates.DueDate < dates.IssueDate)
        {
            throw new DomainException("cost_dates_invalid");
        }

        SupplierId = supplier.Id;
        SupplierName = Guard.NotEmpty(supplier.Name, nameof(SupplierName)).Trim();
        SupplierTaxId = Clean(supplier.TaxId);
        SupplierNumber = Guard.NotEmpty(supplierNumber, nameof(SupplierNumber)).Trim();
        IssueDate = dates.IssueDate;
        ReceivedDate = dates.ReceivedDate;
        // Only the year and month are kept, so any day of a month is stored as that month's first
        // day.
        VatPeriod = new DateOnly(dates.VatPeriod.Year, dates.VatPeriod.Month, 1);
        DueDate = dates.DueDate;
        PaymentMethod = Clean(paymentMethod);
        Description = Clean(description);
        PointOfSaleId = allocation.PointOfSaleId;
        PointOfSaleName = allocation.PointOfSaleName;
        CategoryId = allocation.CategoryId;
        CategoryName = allocation.CategoryName;
        // Lines are rebuilt from scratch and numbered 1, 2, 3 and so on in request order. Earlier
        // line numbers are never kept.
        _lines.Clear();
        foreach (var line in lines)
        {
            var row = CostLine.From(Id, line);
            row.No = _lines.Count + 1;
            _lines.Add(row);
        }

        NetTotal = _lines.Sum(l => l.Net);
        VatTotal = _lines.Sum(l => l.Vat);
        GrossTotal = NetTotal + VatTotal;
        // For example, net 100.00, VAT 23.00 and deductible VAT 11.50 give a cost of 111.50.
        DeductibleVat = _lines.Sum(l => l.DeductibleVat);
        // Koszt = netto + nieodliczony VAT (VAT nieodliczony podnosi koszt).
        CostAmount = NetTotal + VatTotal - DeductibleVat;
        // This check runs on the finished totals. Lines that cancel out, such as net 100.00 and
        // net -100.00 at the same code, are rejected even though each line is valid on its own.
        if (GrossTotal == 0)
        {
            throw new DomainException("cost_total_zero");
        }
    }

    public void LinkSettlement(Guid settlementId) => SettlementId = settlementId;

    /// <summary>
    /// Przesunięcie daty wpływu i okresu VAT; okres VAT to zawsze pierwszy dzień miesiąca.
    /// </summary>
    public void ChangeRegisterDates(DateOnly receivedDate, DateOnly vatPeriod)
    {
        // Only the received date is checked against the issue date. The due date is left as it is.
        if (receivedDate < IssueDate)
        {
            throw new DomainException("cost_dates_invalid");
        }

        ReceivedDate = receivedDate;
        VatPeriod = new DateOnly(vatPeriod.Year, vatPeriod.Month, 1);
    }

    /// <summary>Zmienia przypisanie do punktu sprzedaży i kategorii.</summary>
    public void Allocate(CostAllocation allocation)
    {
        PointOfSaleId = allocation.PointOfSaleId;
        PointOfSaleName = allocation.PointOfSaleName;
        CategoryId = allocation.CategoryId;
        CategoryName = allocation.CategoryName;
    }

    /// <summary>Zmienia sposób płatności.</summary>
    public void SetPaymentMethod(string? paymentMethod)
        => PaymentMethod = Clean(paymentMethod);

    /// <summary>
    /// Wiąże dokument ze źródłem; dokumentu już powiązanego nie da się przepiąć na inne źródło.
    /// </summary>
    public void SetSource(string? source, Guid? sourceId, string? sourceNumber)
    {
        // A rebind is refused only when both the new source and the current source are set and
        // either the source or its id differs. Passing the same source and id again only refreshes
        // the number, and a null source unlinks the document.
        if (source is not null && Source is not null && (Source != source || SourceId != sourceId))
        {
            throw new DomainException("cost_from_source", SourceNumber ?? Source);
        }

        Source = Clean(source);
        // The id and number are kept only while a source is set, so clearing the source clears
        // them too.
        SourceId = Source is null ? null : sourceId;
        SourceNumber = Source is null ? null : Clean(sourceNumber);
    }

    /// <summary>
    /// Blank text becomes null, and any other text is trimmed.
    /// </summary>
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Wiersz dokumentu kosztowego.</summary>
public sealed class CostLine : Entity, INumberedLine
{
    private CostLine()
    {
    }

    public Guid DocumentId { get; private set; }
    public int No { get; internal set; }
    /// <summary>Kod stawki VAT.</summary>
    public string VatCode { get; private set; } = "";
    public decimal VatRate { get; private set; }
    public decimal Net { get; private set; }
    public decimal Vat { get; private set; }
    /// <summary>Rodzaj odliczenia VAT.</summary>
    public VatDeduction Deduction { get; private set; }
    /// <summary>VAT wchodzący do odliczenia.</summary>
    public decimal DeductibleVat { get; private set; }
    public decimal Gross => Net + Vat;

    /// <summary>Tworzy wiersz dokumentu kosztowego; VAT z dokumentu może odbiegać od naliczonego najwyżej o 5 groszy.</summary>
    public static CostLine From(Guid documentId, CostLineRequest request)
    {
        // The code is trimmed and lowercased before lookup, and this normalized form is what gets
        // stored.
        var code = (request.VatCode ?? "").Trim().ToLowerInvariant();
        var rate = CostVat.RateOf(code)
            ?? throw new DomainException("cost_vat_invalid", code);
        // Net is rounded to two places, half away from zero, before it is checked. A net that
        // rounds to 0.00 counts as no line, but a negative net is accepted.
        var net = Math.Round(request.Net, 2, MidpointRounding.AwayFromZero);
        if (net == 0)
        {
            throw new DomainException("cost_lines_required");
        }

        var computed = CostVat.VatOf(net, code);
        // VAT z dokumentu (można edytować, ale z granicami); brak = naliczony ze stawki.
        var vat = request.Vat is { } declared ? Math.Round(declared, 2, MidpointRounding.AwayFromZero) : computed;
        // The declared VAT may differ from the computed VAT by at most 0.05 either way. If the
        // computed VAT is 23.00, anything from 22.95 to 23.05 passes and 23.06 is rejected. A code
        // that carries no VAT accepts only a VAT of zero.
        if ((!CostVat.HasVat(code) && vat != 0) || Math.Abs(vat - computed) > 0.05m)
        {
            throw new DomainException("cost_vat_invalid", code);
        }

        return new CostLine
        {
            DocumentId = documentId,
            VatCode = code,
            VatRate = rate,
            Net = net,
            Vat = vat,
            Deduction = request.Deduction,
            DeductibleVat = CostVat.Deductible(vat, request.Deduction),
        };
    }
}

/// <summary>Słownik kategorii kosztów.</summary>
public sealed class CostCategory : Entity
{
    private CostCategory()
    {
    }

    public CostCategory(string code, string name, VatDeduction defaultDeduction)
        => Change(code, name, defaultDeduction, isActive: true);

    /// <summary>Kod kategorii, zapisywany wielkimi literami.</summary>
    public string Code { get; private set; } = "";
    public string Name { get; private set; } = "";
    public VatDeduction DefaultDeduction { get; private set; }
    public bool IsActive { get; private set; }

    public void Change(string code, string name, VatDeduction defaultDeduction, bool isActive)
    {
        // Codes are trimmed and uppercased, so codes that differ only in letter case end up the
        // same.
        Code = Guard.NotEmpty(code, nameof(Code)).Trim().ToUpperInvariant();
        Name = Guard.NotEmpty(name, nameof(Name)).Trim();
        DefaultDeduction = defaultDeduction;
        IsActive = isActive;
    }
}

/// <summary>
/// Załącznik dokumentu kosztowego — skan faktury dostawcy albo zdjęcie rachunku.
/// Zawartość trzymana w bazie.
/// </summary>
public sealed class CostAttachment : Entity
{
    private CostAttachment()
    {
    }

    public CostAttachment(Guid documentId, string fileName, string contentType, byte[] content, DateTimeOffset now)
    {
        DocumentId = documentId;
        Replace(fileName, contentType, content, now);
    }

    public Guid DocumentId { get; private set; }
    /// <summary>Sama nazwa pliku, bez ścieżki; najwyżej 200 znaków.</summary>
    public string FileName { get; private set; } = "";
    public string ContentType { get; private set; } = "";
    public long Size { get; private set; }
    public byte[] Content { get; private set; } = [];
    public DateTimeOffset UploadedAt { get; private set; }

    /// <summary>
    /// Podmiana treści załącznika (najwyżej 5 MB, dozwolone typy z listy).
    /// </summary>
    public void Replace(string fileName, string contentType, byte[] content, DateTimeOffset now)
    {
        // The content is checked before any field is assigned, so a rejected file leaves the
        // attachment unchanged. The limit is 5 × 1024 × 1024 = 5,242,880 bytes, and the 5 passed
        // with the error is that limit in MB.
        if (content.Length == 0
            || content.Length > 5 * 1024 * 1024
            || !CostLists.AttachmentTypes.Contains(contentType))
        {
            throw new DomainException("cost_attachment_invalid", 5);
        }

        // GetFileName drops any directory part of the supplied name.
        FileName = Path.GetFileName(Guard.NotEmpty(fileName, nameof(FileName))).Trim();
        if (FileName.Length > 200)
        {
            // Truncation keeps the last 200 characters, so the extension survives.
            FileName = FileName[^200..];
        }

        ContentType = contentType;
        Content = content;
        Size = content.Length;
        UploadedAt = now;
    }
}
