using PrileNix.Domain;
using PrileNix.Inventory.Contracts;

namespace PrileNix.Inventory.Server.Domain;

/// <summary>
/// Inventarizační rozpis — one counting sheet for a warehouse. The "total" sheet snapshots every
/// product of the warehouse up front and takes in products found during the counting; the
/// "partial" one is limited to the products it was opened with. The counting may run over
/// several sheets at once (WinEKA Inventarizační administrace): each one owns its own count list
/// and its own set of products.
/// </summary>
public sealed class Stocktaking : AggregateRoot
{
    private readonly List<StocktakingLine> _lines = [];
    private readonly List<StocktakingCount> _counts = [];

    private Stocktaking()
    {
    }

    public string Number { get; private set; } = "";
    public Guid WarehouseId { get; private set; }
    public StocktakingKind Kind { get; private set; }
    public StocktakingStatus Status { get; private set; }

    /// <summary>Comma-separated category ids the "total" sheet was built from; null for all.</summary>
    public string? Categories { get; private set; }

    public string? Committee { get; private set; }

    /// <summary>Where the goods stand — free text (WinEKA "Umístění zboží").</summary>
    public string? Note { get; private set; }

    public DateTimeOffset OpenedAt { get; private set; }
    public string OpenedBy { get; private set; } = default!;
    public DateTimeOffset? ApprovedAt { get; private set; }
    public string? ApprovedBy { get; private set; }

    /// <summary>Chosen on approval; null until then. True - nevyskytlé zboží se eviduje na 0.</summary>
    public bool? UncountedAsZero { get; private set; }

    public Guid? ReceiptId { get; private set; }
    public string? ReceiptNumber { get; private set; }
    public Guid? IssueId { get; private set; }
    public string? IssueNumber { get; private set; }

    public IReadOnlyList<StocktakingLine> Lines => _lines;

    /// <summary>Individual observations, from the mobile scanner included.</summary>
    public IReadOnlyList<StocktakingCount> Counts => _counts;

    /// <summary>The sheet can still be marked, approved or cancelled while open or counted.</summary>
    public bool IsActive => Status is StocktakingStatus.Open or StocktakingStatus.Counted;

    /// <summary>
    /// <paramref name="products"/> maps each product to its book quantity and last price; for a
    /// "total" sheet it is the whole warehouse range, for a "partial" one the chosen products.
    /// </summary>
    public static Stocktaking Open(string number, Guid warehouseId, StocktakingKind kind,
        IReadOnlyCollection<Guid> categoryIds,
        IReadOnlyDictionary<Guid, (decimal Book, decimal? LastPrice)> products,
        string? committee, string? note, string openedBy, DateTimeOffset now)
    {
        // A partial sheet needs products up front. A total sheet may open empty because it takes
        // in products found while counting.
        if (kind == StocktakingKind.Partial && products.Count == 0)
        {
            throw new DomainException("stocktaking_empty");
        }

        var sheet = new Stocktaking
        {
            Number = Guard.NotEmpty(number, nameof(Number)),
            WarehouseId = warehouseId,
            Kind = kind,
            Status = StocktakingStatus.Open,
            Categories = categoryIds.Count == 0 ? null : string.Join(',', categoryIds),
            Committee = Clean(committee),
            Note = Clean(note),
            OpenedAt = now,
            OpenedBy = openedBy
        };
        // added: false marks lines from the opening snapshot, as opposed to lines found during
        // counting.
        sheet._lines.AddRange(products.Select(p => new StocktakingLine(sheet.Id, p.Key, p.Value.Book, p.Value.LastPrice, added: false)));
        return sheet;
    }

    public StocktakingLine Count(Guid productId, decimal quantity, CountMode mode, string userName,
        DateTimeOffset now, Func<(decimal Book, decimal? LastPrice)>? book = null)
    {
        // A Counted sheet takes no more counts until MarkCounted(false) returns it to Open.
        if (Status != StocktakingStatus.Open)
        {
            throw new DomainException("stocktaking_not_open", Number);
        }

        // Set accepts 0, meaning the product was not found. Add needs a positive amount, and
        // negative amounts are never accepted.
        if (quantity < 0 || (mode == CountMode.Add && quantity == 0))
        {
            throw new DomainException("stocktaking_quantity_invalid");
        }

        var line = _lines.FirstOrDefault(l => l.ProductId == productId);
        if (line is null)
        {
            // An unknown product is rejected on a partial sheet. A total sheet needs the book
            // callback to get its book quantity and price at the moment the product is found.
            if (Kind == StocktakingKind.Partial || book is null)
            {
                throw new DomainException("stocktaking_product_outside");
            }

            var (bookQuantity, lastPrice) = book();
            line = new StocktakingLine(Id, productId, bookQuantity, lastPrice, added: true);
            _lines.Add(line);
        }

        // The line keeps the running result, while Counts keeps every observation as entered.
        line.Apply(quantity, mode, userName, now);
        _counts.Add(new StocktakingCount(Id, productId, quantity, mode, userName, now));
        return line;
    }

    public void MarkCounted(bool counted)
    {
        if (!IsActive)
        {
            throw new DomainException("stocktaking_not_open", Number);
        }

        // Only the flag moves the sheet between Open and Counted. Either state can still be
        // approved or cancelled.
        Status = counted ? StocktakingStatus.Counted : StocktakingStatus.Open;
    }

    /// <summary>
    /// Schválení — closes the sheet; positive and negative differences move the stock out of this
    /// aggregate. Which recognition neither counted nor booked gets was chosen on the screen.
    /// </summary>
    public void Approve(bool uncountedAsZero, string approvedBy, DateTimeOffset now,
        (Guid Id, string Number)? receipt, (Guid Id, string Number)? issue)
    {
        if (!IsActive)
        {
            throw new DomainException("stocktaking_not_open", Number);
        }

        Status = StocktakingStatus.Approved;
        UncountedAsZero = uncountedAsZero;
        ApprovedAt = now;
        ApprovedBy = approvedBy;
        ReceiptId = receipt?.Id;
        ReceiptNumber = receipt?.Number;
        IssueId = issue?.Id;
        IssueNumber = issue?.Number;

        // Final decides which lines move. For example, book 10 counted 7 is moved, and an
        // uncounted line with book 4 moves to 0 only when uncountedAsZero is true. Otherwise an
        // uncounted line keeps its book quantity and is not moved.
        var moved = _lines.Where(l => Final(l, uncountedAsZero) != l.BookQuantity).ToList();
        // The total value is signed and each line is rounded before the sum. For example, a
        // difference of 3 at 0.125 gives 0.375, which rounds to 0.38. A line without a price adds
        // 0 to the value but still counts in the number of moved lines.
        Raise(new StocktakingApprovedEvent(Id, Number, WarehouseId, moved.Count,
            moved.Sum(l => l.LastPrice is decimal p ? Math.Round((Final(l, uncountedAsZero) - l.BookQuantity) * p, 2, MidpointRounding.AwayFromZero) : 0)));
    }

    public void Cancel(string userName, DateTimeOffset now)
    {
        if (!IsActive)
        {
            throw new DomainException("stocktaking_not_open", Number);
        }

        // A cancellation records who and when in the approval fields, and the status tells the two
        // outcomes apart.
        Status = StocktakingStatus.Cancelled;
        ApprovedAt = now;
        ApprovedBy = userName;
    }

    /// <summary>What the stock becomes on approval for this line.</summary>
    public decimal Final(StocktakingLine line, bool uncountedAsZero) =>
        line.CountedQuantity ?? (uncountedAsZero ? 0 : line.BookQuantity);

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

public sealed class StocktakingLine : Entity
{
    private StocktakingLine()
    {
    }

    internal StocktakingLine(Guid stocktakingId, Guid productId, decimal book, decimal? lastPrice, bool added)
    {
        StocktakingId = stocktakingId;
        ProductId = productId;
        BookQuantity = book;
        LastPrice = lastPrice;
        Added = added;
    }

    public Guid StocktakingId { get; private set; }
    public Guid ProductId { get; private set; }

    /// <summary>Evidence at the time the count was taken.</summary>
    public decimal BookQuantity { get; private set; }

    public decimal? CountedQuantity { get; private set; }

    /// <summary>Last ticket price; value to evaluate the difference is computed with it.</summary>
    public decimal? LastPrice { get; private set; }

    public bool Added { get; private set; }
    public int CountTimes { get; private set; }
    public string? LastCountedBy { get; private set; }
    public DateTimeOffset? LastCountedAt { get; private set; }

    /// <summary>Optimistic concurrency token — the mobile scanners count within the same warehouse at once.</summary>
    public uint RowVersion { get; private set; }

    internal void Apply(decimal quantity, CountMode mode, string userName, DateTimeOffset now)
    {
        // Set replaces the count, while Add accumulates starting from 0. For example, Add 3 then
        // Add 2 gives 5, and a later Set 4 gives 4.
        CountedQuantity = mode == CountMode.Set ? quantity : (CountedQuantity ?? 0) + quantity;
        CountTimes++;
        LastCountedBy = userName;
        LastCountedAt = now;
    }
}

/// <summary>Individual observation, from a scanner mainly (WinEKA Mobil navigate_inv.adb).</summary>
public sealed class StocktakingCount : Entity
{
    private StocktakingCount()
    {
    }

    internal StocktakingCount(Guid stocktakingId, Guid productId, decimal quantity, CountMode mode, string userName, DateTimeOffset at)
    {
        StocktakingId = stocktakingId;
        ProductId = productId;
        Quantity = quantity;
        Mode = mode;
        UserName = userName;
        At = at;
    }

    public Guid StocktakingId { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal Quantity { get; private set; }
    public CountMode Mode { get; private set; }
    public string UserName { get; private set; } = default!;
    public DateTimeOffset At { get; private set; }
}
