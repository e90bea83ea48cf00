/*
 * Reads and writes catalog products through the EF Core context. The list and detail reads use
 * no-tracking queries and map entities to DTOs. Create and update first validate and normalize the
 * request (unit, VAT rates, codes, currency prices, custom fields, translations) and then write
 * category links and barcodes. SetAnnex15Async and UpdateAsync call SaveChangesAsync. CreateAsync
 * and the image methods only stage changes on the context, so their changes persist only when the
 * context is saved afterwards.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Catalog.Contracts;
using PrileNix.Catalog.Server.Domain;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Server;
using PrileNix.Catalog.Server.Infrastructure;
using PrileNix.Domain;

namespace PrileNix.Catalog.Server.Application;

/// <summary>
/// Karta produktu: dane podstawowe, VAT, kody GTU, CN i PKWiU, ceny w walutach,
/// kategorie, kody kreskowe i zdjęcia. <see cref="CatalogRules.ProductFields"/>
/// to allowlista pól, które wolno tłumaczyć.
/// </summary>
public sealed class ProductService(
    CatalogDbContext db,
    CategoryService categories,
    ICustomFieldService customFields,
    IReferenceData dictionaries,
    IBusinessCalendar calendar,
    IImageStore images,
    IEnumerable<IProductKindGuard> kindGuards,
    TimeProvider clock)
{
    /// <summary>
    /// Produkty po kodzie, z kodami kreskowymi i tylko małą miniaturą głównego
    /// zdjęcia. Wszystkie zdjęcia zwraca <see cref="GetAsync"/>.
    /// </summary>
    public async Task<List<ProductDto>> ListAsync(CancellationToken ct)
    {
        // All barcodes are fetched in one query and grouped in memory, so a product without
        // barcodes reads an empty group from the lookup instead of failing.
        var products = await db.Products.AsNoTracking().OrderBy(p => p.Code).ToListAsync(ct);
        var barcodes = (await db.Barcodes
            .AsNoTracking()
            .Select(b => new { b.ProductId, b.Code })
            .ToListAsync(ct))
            .ToLookup(b => b.ProductId, b => b.Code);
        // Null loads the main thumbnail of every product; products with no image get null through
        // GetValueOrDefault.
        var photos = await MainImagesAsync(null, ct);
        return products.Select(p => Dto(p, [.. barcodes[p.Id]], photos.GetValueOrDefault(p.Id))).ToList();
    }

    public async Task<ProductDetailDto> GetAsync(Guid id, CancellationToken ct)
    {
        var p = await db.Products.AsNoTracking().SingleOrDefaultAsync(p => p.Id == id, ct)
            ?? throw new NotFoundException("Product", id);
        // Ordering by quantity, then code, puts a quantity-1 barcode before a quantity-6 one, and
        // the plain code list in the product DTO follows the same order.
        var barcodes = await db.Barcodes.AsNoTracking()
            .Where(b => b.ProductId == id).OrderBy(b => b.Quantity).ThenBy(b => b.Code).ToListAsync(ct);
        // Pierwsze zdjęcie to główne – to samo, które pokazuje lista produktów.
        var imageRows = await db.Images.AsNoTracking()
            .Where(i => i.ProductId == id).OrderBy(i => i.SortOrder).ToListAsync(ct);
        // Sorting by full name keeps the category id list and the category name list below aligned
        // index by index.
        var productCategories = await db.ProductCategories.AsNoTracking()
            .Where(pc => pc.ProductId == id)
            .Join(db.Categories.AsNoTracking(), pc => pc.CategoryId, c => c.Id,
                (pc, c) => new { c.Id, c.FullName, c.Visible })
            .OrderBy(c => c.FullName)
            .ToListAsync(ct);

        // The fifth argument is true only for an external product with at least one visible
        // category, so an external product with no categories gets false.
        return new ProductDetailDto(
            Dto(p, [.. barcodes.Select(b => b.Code)], imageRows.FirstOrDefault()?.Small),
            p.ShortDescription, p.Description, p.External,
            p.External && productCategories.Any(c => c.Visible),
            [.. productCategories.Select(c => c.Id)],
            [.. productCategories.Select(c => c.FullName)],
            [.. barcodes.Select(b => new BarcodeDto(b.Code, b.Kind, b.Quantity))],
            [.. imageRows.Select(ImageDto)],
            TranslationRules.Read(p.Translations));
    }

    public async Task<Guid> CreateAsync(SaveProductRequest request, CancellationToken ct)
    {
        // The unit and the VAT rate for today's business date are checked before anything is
        // built, so a failure here adds nothing to the context.
        await dictionaries.EnsureUnitAsync(request.UnitCode, ct);
        var rate = await dictionaries.ResolveVatRateAsync(request.VatCode, request.VatRate, calendar.Today, ct);
        // The code is trimmed and upper-cased before the uniqueness check, so " ab-1 " and "AB-1"
        // are treated as the same code.
        var code = request.Code.Trim().ToUpperInvariant();
        if (await db.Products.AnyAsync(p => p.Code == code, ct))
            throw new DomainException("product_code_taken", code);

        // The ids returned here, not the requested ones, become the category links.
        var categoryIds = await categories.CheckLeavesAsync(request.CategoryIds, ct);

        var product = new Product(code, request.Name, request.UnitCode, request.NetPrice, rate.Rate);
        // The constructor does not take the active flag or the VAT code, so Update runs right
        // after it to set both along with the resolved rate.
        product.Update(request.Name, request.UnitCode, request.NetPrice, rate.Rate, request.IsActive, rate.Code);
        product.SetKind(request.Kind);
        product.SetCodes(request.Gtu, request.Cn, request.Pkwiu);
        product.SetAnnex15(request.Annex15);
        // This runs after the sale rate is set because SetPurchaseVatAsync passes product.VatRate
        // when it resolves the purchase code.
        await SetPurchaseVatAsync(product, request.PurchaseVatCode, ct);
        await SetCurrencyPricesAsync(product, request.CurrencyPrices, ct);
        // Null is passed as the previous values because a new product has no stored custom fields
        // yet.
        product.SetCustomFields(await customFields.NormalizeAsync("catalog.product", request.CustomFields, null, ct));
        product.SetContent(request.ShortDescription, request.Description,
            TranslationRules.Normalize(request.Translations, CatalogRules.ProductFields), request.External);
        // The product, its category links and its barcodes are only added to the context here.
        // SetBarcodesAsync runs last, so it checks for codes used by other products and creates
        // rows for the new id.
        db.Products.Add(product);
        db.ProductCategories.AddRange(categoryIds.Select(c => new ProductCategory(product.Id, c)));
        await SetBarcodesAsync(product.Id, request.Barcodes, ct);
        return product.Id;
    }

    public async Task<int> SetAnnex15Async(SetProductsAnnex15Request request, CancellationToken ct)
    {
        // Duplicate ids collapse, and the query skips products that already have the requested
        // flag, so the count returned is the number actually changed. For ids [A, A, B] where B
        // already has the flag, only A is loaded and 1 is returned; unknown ids are ignored.
        var ids = request.ProductIds.Distinct().ToList();
        var products = await db.Products
            .Where(p => ids.Contains(p.Id) && p.Annex15 != request.Annex15)
            .ToListAsync(ct);
        foreach (var product in products)
            product.SetAnnex15(request.Annex15);
        await db.SaveChangesAsync(ct);
        return products.Count;
    }

    public async Task UpdateAsync(Guid id, SaveProductRequest request, CancellationToken ct)
    {
        var product = await db.Products.FindAsync([id], ct)
            ?? throw new NotFoundException("Product", id);
        // Jednostkę sprawdza się tylko przy zmianie – produkt z jednostką,
        // która nie jest już aktywna, wciąż musi dać się edytować.
        if (product.UnitCode != request.UnitCode)
            await dictionaries.EnsureUnitAsync(request.UnitCode, ct);
        // Stawkę VAT rozwiązuje się tylko przy zmianie kodu, a bez kodu – przy
        // zmianie stawki; inaczej zapisana stawka i kod zostają bez zmian.
        var rate = product.VatRate;
        var vatCode = product.VatCode;
        var requestedVat = string.IsNullOrWhiteSpace(request.VatCode) ? null : request.VatCode.Trim();
        // With no requested code, a new rate is resolved only when the request's rate differs from
        // the stored one. With a code, only a different code triggers resolution, so sending the
        // stored code with another rate keeps the stored rate.
        if (requestedVat is null ? product.VatRate != request.VatRate : requestedVat != product.VatCode)
        {
            var current = await dictionaries.ResolveVatRateAsync(requestedVat, request.VatRate, calendar.Today, ct);
            vatCode = current.Code;
            rate = current.Rate;
        }
        product.Update(request.Name, request.UnitCode, request.NetPrice, rate, request.IsActive, vatCode);
        // The guards run only when the kind changes to Service. They are awaited in turn, and an
        // exception from any of them ends the update before the kind is set and before anything is
        // saved.
        if (request.Kind != product.Kind)
        {
            if (request.Kind == ProductKind.Service)
                foreach (var guard in kindGuards)
                    await guard.EnsureCanBecomeServiceAsync(product.Id, product.Code, ct);
            product.SetKind(request.Kind);
        }
        product.SetCodes(request.Gtu, request.Cn, request.Pkwiu);
        product.SetAnnex15(request.Annex15);
        // Clean turns blank input into null before the comparison. An unchanged purchase code
        // therefore keeps its stored purchase rate, even when the sale rate changed above.
        if (Clean(request.PurchaseVatCode) != product.PurchaseVatCode)
            await SetPurchaseVatAsync(product, request.PurchaseVatCode, ct);
        // Null currency prices leave the stored prices as they are (see SetCurrencyPricesAsync).
        await SetCurrencyPricesAsync(product, request.CurrencyPrices, ct);
        product.SetCustomFields(await customFields.NormalizeAsync("catalog.product", request.CustomFields, product.CustomFields, ct));
        product.SetContent(request.ShortDescription, request.Description,
            TranslationRules.Normalize(request.Translations, CatalogRules.ProductFields), request.External);

        var categoryIds = await categories.CheckLeavesAsync(request.CategoryIds, ct);
        var links = await db.ProductCategories.Where(pc => pc.ProductId == id).ToListAsync(ct);
        // Links are diffed instead of replaced: with stored {1, 2} and requested {2, 3}, link 1 is
        // removed, link 3 is added and link 2 is left untouched.
        db.ProductCategories.RemoveRange(links.Where(l => !categoryIds.Contains(l.CategoryId)));
        db.ProductCategories.AddRange(categoryIds.Where(c => links.All(l => l.CategoryId != c))
            .Select(c => new ProductCategory(id, c)));
        var barcodes = await db.Barcodes.Where(b => b.ProductId == id).ToListAsync(ct);
        // All old barcodes are deleted and saved together with the product changes, so a re-sent
        // unchanged code is inserted after its old row is gone. The rows SetBarcodesAsync then
        // adds are not saved by this method.
        db.Barcodes.RemoveRange(barcodes);
        await db.SaveChangesAsync(ct);
        await SetBarcodesAsync(id, request.Barcodes, ct);
    }

    public async Task<ProductImageDto> AddImageAsync(Guid id, UploadImageRequest request, CancellationToken ct)
    {
        if (!await db.Products.AnyAsync(p => p.Id == id, ct))
            throw new NotFoundException("Product", id);
        var existing = await db.Images.Where(i => i.ProductId == id).Select(i => i.SortOrder).ToListAsync(ct);
        // At most 20 images per product; the check counts rows already in the database.
        if (existing.Count >= 20)
            throw new DomainException("product_images_too_many", 20);

        var stored = await images.SaveAsync(DataUrls.Decode(request.DataUrl), ct);
        // The new image goes after the highest existing sort order, or gets 0 when there is none:
        // with orders {0, 1, 4} it gets 5. The files are stored through the image store before the
        // row is added to the context.
        var image = new ProductImage(id, existing.DefaultIfEmpty(-1).Max() + 1,
            stored.Large, stored.Medium, stored.Small, stored.Width, stored.Height);
        image.Created(clock.GetUtcNow());
        db.Images.Add(image);
        return ImageDto(image);
    }

    public async Task SetImageAltAsync(Guid id, Guid imageId, ProductImageAltRequest request, CancellationToken ct)
    {
        // Matching on both ids makes an image of another product a NotFoundException.
        var image = await db.Images
            .SingleOrDefaultAsync(i => i.Id == imageId && i.ProductId == id, ct)
            ?? throw new NotFoundException("ProductImage", imageId);
        image.SetAltText(request.AltText);
    }

    public async Task ReorderImagesAsync(Guid id, ReorderImagesRequest request, CancellationToken ct)
    {
        var images = await db.Images.Where(i => i.ProductId == id).ToListAsync(ct);
        // The request must list exactly this product's image ids. With images {A, B}, both [A, A]
        // and [A, B, A] are rejected, the first because B is missing and the second because the
        // counts differ.
        if (images.Count != request.Ids.Count || images.Any(p => !request.Ids.Contains(p.Id)))
            throw new DomainException("product_images_order_invalid");
        foreach (var image in images)
            image.SetSortOrder(request.Ids.ToList().IndexOf(image.Id));
    }

    public async Task RemoveImageAsync(Guid id, Guid imageId, CancellationToken ct)
    {
        var image = await db.Images
            .SingleOrDefaultAsync(i => i.Id == imageId && i.ProductId == id, ct)
            ?? throw new NotFoundException("ProductImage", imageId);
        // Only the row is removed from the context; the image store is not called here.
        db.Images.Remove(image);
    }

    /// <summary>
    /// Dodaje kody kreskowe produktu. Puste i białe znaki nie liczą się jako pozycje;
    /// kod powtórzony w żądaniu albo należący do innego produktu to błąd domeny
    /// z nazwą konfliktu.
    /// </summary>
    private async Task SetBarcodesAsync(Guid productId, IReadOnlyList<BarcodeDto>? barcodes, CancellationToken ct)
    {
        // A null list counts as empty, and null or whitespace codes are dropped after trimming.
        // The limit of 20 therefore counts only non-blank entries.
        var codes = (barcodes ?? [])
            .Select(b => b with { Code = (b.Code ?? "").Trim() })
            .Where(b => b.Code.Length > 0)
            .ToList();
        if (codes.Count > 20)
            throw new DomainException("barcodes_too_many", 20);
        foreach (var b in codes)
        {
            if (!Barcodes.IsValid(b.Code, b.Kind))
                throw new DomainException("barcode_invalid", b.Code);
            if (b.Quantity <= 0)
                throw new DomainException("barcode_quantity_invalid", b.Code);
        }
        // Duplicates are compared after trimming and are case-sensitive; the conflicting product
        // is reported as an empty string because the clash is inside the request.
        var duplicate = codes.GroupBy(b => b.Code).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new DomainException("barcode_taken", duplicate.Key, "");

        var text = codes.Select(b => b.Code).ToList();
        // Codes already held by the same product are excluded from the check, and only the first
        // conflict found is reported.
        var taken = await db.Barcodes.AsNoTracking()
            .Where(b => text.Contains(b.Code) && b.ProductId != productId)
            .Join(db.Products.AsNoTracking(), b => b.ProductId, p => p.Id,
                (b, p) => new { b.Code, Product = p.Code })
            .FirstOrDefaultAsync(ct);
        if (taken is not null)
            throw new DomainException("barcode_taken", taken.Code, taken.Product);
        db.Barcodes.AddRange(codes.Select(b => new ProductBarcode(productId, b.Code, b.Kind, b.Quantity)));
    }

    /// <summary>
    /// Główne zdjęcie (najniższy <see cref="ProductImage.SortOrder"/>) produktu albo
    /// wszystkich, jako mała miniatura.
    /// </summary>
    private async Task<Dictionary<Guid, string>> MainImagesAsync(Guid? productId, CancellationToken ct)
    {
        var rows = await db.Images.AsNoTracking()
            .Where(i => productId == null || i.ProductId == productId)
            .Select(i => new { i.ProductId, i.SortOrder, i.Small })
            .ToListAsync(ct);
        // Rows are grouped in memory, and the lowest SortOrder in each group supplies the
        // thumbnail.
        return rows.GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.SortOrder).First().Small);
    }

    private async Task SetPurchaseVatAsync(Product product, string? code, CancellationToken ct)
    {
        var normalized = Clean(code);
        if (normalized is null)
        {
            // A blank purchase code clears both the code and the rate.
            product.SetPurchaseVat(null, null);
            return;
        }
        // The product's current sale rate is passed as the rate argument; the resolved code and
        // rate are stored as the purchase VAT.
        var rate = await dictionaries.ResolveVatRateAsync(normalized, product.VatRate, calendar.Today, ct);
        product.SetPurchaseVat(rate.Code, rate.Rate);
    }

    /// <summary>
    /// Tylko aktywne waluty ze słownika, bez bazowej – w jej miejscu jest cena netto.
    /// </summary>
    private async Task SetCurrencyPricesAsync(Product product, Dictionary<string, decimal>? requested, CancellationToken ct)
    {
        // Null keeps the stored prices, while an empty dictionary reaches SetCurrencyPrices and
        // clears them.
        if (requested is null)
            return;
        // The stored prices are read before anything changes, so currencies already saved on the
        // product are still accepted.
        var before = Product.ReadCurrencyPrices(product.CurrencyPrices);
        var allowed = (await dictionaries.GetCurrenciesAsync(ct))
            .Where(c => c.IsActive && !c.IsBase)
            .Select(c => c.Code).ToHashSet();
        var normalized = new Dictionary<string, decimal>();
        foreach (var (code, price) in requested)
        {
            // Keys are trimmed and upper-cased, so "eur" and "EUR " land on the same key and the
            // second one fails as a repeated price.
            var key = code.Trim().ToUpperInvariant();
            // Waluta, którą jeszcze widać tutaj z zapisanego cennika, ale która zniknęła
            // ze słownika, nie odrzuca całego zapisu. Waluta nieznana nadal odrzuca.
            if (!allowed.Contains(key) && !before.ContainsKey(key))
                throw new DomainException("product_currency_unknown", key);
            if (!normalized.TryAdd(key, price))
                throw new DomainException("product_currency_price_twice", key);
        }
        product.SetCurrencyPrices(normalized);
    }

    private static string? Clean(string? text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Reads the stored custom fields and currency prices back through customFields.Read and
    /// Product.ReadCurrencyPrices; barcodes and the thumbnail come from the caller.
    /// </summary>
    private ProductDto Dto(Product p, IReadOnlyList<string> barcodes, string? image) => new(
        p.Id, p.Code, p.Name, p.UnitCode, p.NetPrice, p.VatRate, p.IsActive, customFields.Read(p.CustomFields),
        p.VatCode, barcodes, image, p.Kind)
    {
        Gtu = p.Gtu,
        Cn = p.Cn,
        Pkwiu = p.Pkwiu,
        Annex15 = p.Annex15,
        PurchaseVatCode = p.PurchaseVatCode,
        PurchaseVatRate = p.PurchaseVatRate,
        CurrencyPrices = Product.ReadCurrencyPrices(p.CurrencyPrices),
    };

    private static ProductImageDto ImageDto(ProductImage i) =>
        new(i.Id, i.Large, i.Medium, i.Small, i.Width, i.Height, i.AltText);
}
