/*
 * Models a point of sale that owns two link lists, warehouses and assigned users. Each list is
 * rebuilt in place by a Set method that removes unwanted links and adds missing ones while keeping
 * existing link objects. The default warehouse lives in WarehouseId and is also added to the
 * warehouse list by SetWarehouses; WarehouseIds and HasWarehouse consult both. Receipt issuing is
 * a separate flag checked by EnsureIssues. The address for prints comes either from the company or
 * from fields stored on the point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Domain;

/// <summary>
/// Punkt sprzedaży — miejsce z domyślnym magazynem, magazynami dodatkowymi
/// i przypisanymi pracownikami; wystawianie paragonów zależy od
/// <see cref="IssuesReceipts"/>, nie od adresu.
/// </summary>
public sealed class PointOfSale : AggregateRoot
{
    /// <summary>
    /// These lists are exposed read-only and change only through SetUsers, SetUser and
    /// SetWarehouses.
    /// </summary>
    private readonly List<PointOfSaleUser> _users = new();
    private readonly List<PointOfSaleWarehouse> _warehouses = new();

    public string Code { get; private set; } = "";
    public string Name { get; private set; } = "";

    private PointOfSale() { }

    public PointOfSale(string code, string name, Guid warehouseId)
    {
        // Codes are stored trimmed and upper-case, and ChangeCode applies the same rule.
        Code = Guard.NotEmpty(code, "Code").Trim().ToUpperInvariant();
        Update(name, warehouseId, true, 0);
        // Update has already set WarehouseId here, and SetWarehouses then seeds the link list with
        // that single warehouse.
        SetWarehouses(warehouseId, new[] { warehouseId });
    }

    public void ChangeCode(string code) => Code = Guard.NotEmpty(code, "Code").Trim().ToUpperInvariant();

    public Guid WarehouseId { get; private set; }

    /// <summary>Wszystkie magazyny punktu — domyślny (WarehouseId) + dodatkowe.</summary>
    public IReadOnlyList<PointOfSaleWarehouse> Warehouses => _warehouses;

    /// <summary>Effective set (deduplicated) — domyślny magazyn + dodatkowe.</summary>
    public IReadOnlyList<Guid> WarehouseIds =>
        _warehouses.Select(w => w.WarehouseId).Prepend(WarehouseId).Distinct().ToList();

    /// <summary>
    /// Checks WarehouseId as well as the list, because Update can change the default without
    /// touching the links.
    /// </summary>
    public bool HasWarehouse(Guid warehouseId) =>
        warehouseId == WarehouseId || _warehouses.Any(w => w.WarehouseId == warehouseId);

    /// <summary>Zastępuje zestaw magazynów (default + dodatkowe; default dodawany automatycznie).</summary>
    public void SetWarehouses(Guid defaultWarehouseId, IReadOnlyCollection<Guid> warehouseIds)
    {
        // An empty default is rejected before anything changes. Empty ids in the additional list
        // are instead dropped without an error.
        if (defaultWarehouseId == Guid.Empty)
        {
            throw new DomainException("warehouse_unknown");
        }
        WarehouseId = defaultWarehouseId;
        // The default is appended, so it is always among the wanted ids. Example: default A with
        // list [B, A] gives wanted [B, A]. Current links [A, C] then lose C and gain B, ending as
        // [A, B].
        var wanted = warehouseIds.Append(defaultWarehouseId).Distinct()
            .Where(w => w != Guid.Empty).ToList();
        _warehouses.RemoveAll(w => !wanted.Contains(w.WarehouseId));
        // Only ids without a link get a new one, so links already present are kept as they are.
        _warehouses.AddRange(wanted
            .Where(id => _warehouses.All(w => w.WarehouseId != id))
            .Select(id => new PointOfSaleWarehouse(Id, id)));
    }
    public string? Street { get; private set; }
    public string? PostalCode { get; private set; }
    public string? City { get; private set; }
    public string? Country { get; private set; }

    // Czy punkt wystawia paragony.
    public bool IssuesReceipts { get; private set; } = true;

    public bool IsActive { get; private set; }
    public int Order { get; private set; }

    public void SetIssuesReceipts(bool issuesReceipts) => IssuesReceipts = issuesReceipts;

    public void EnsureIssues(SalesDocumentType type)
    {
        // Only receipts depend on the flag, and other document types always pass. The error
        // carries the point code.
        if (type == SalesDocumentType.Receipt && !IssuesReceipts)
        {
            throw new DomainException("receipts_not_at_point", Code);
        }
    }

    /// <summary>Przypisani pracownicy.</summary>
    public IReadOnlyList<PointOfSaleUser> Users => _users;

    public void Update(string name, Guid warehouseId, bool isActive, int order)
    {
        Name = Guard.NotEmpty(name, "Name").Trim();
        if (warehouseId == Guid.Empty)
        {
            throw new DomainException("warehouse_unknown");
        }
        // Only the default id changes here. The warehouse link list keeps its previous content
        // until SetWarehouses is called.
        WarehouseId = warehouseId;
        IsActive = isActive;
        Order = order;
    }

    /// <summary>
    /// Adres punktu — adres firmy albo własny adres miejsca sprzedaży.
    /// </summary>
    public void SetAddress(bool useCompanyAddress, string? street, string? postalCode, string? city, string? country)
    {
        // The own-address fields are stored whatever the flag says. EffectiveAddress ignores them
        // while UseCompanyAddress is true.
        UseCompanyAddress = useCompanyAddress;
        Street = Customer.Normalize(street);
        PostalCode = Customer.Normalize(postalCode);
        City = Customer.Normalize(city);
        Country = Customer.Normalize(country);
    }

    /// <summary>
    /// Adres do wydruków — punkt z adresem firmy zwraca bieżący adres firmy
    /// (także po jego zmianie), punkt z własnym — zapisany.
    /// </summary>
    public CompanyAddress EffectiveAddress(CompanyInfo company) =>
        UseCompanyAddress
            ? company.Address
            : new CompanyAddress(Street, PostalCode, City, Country);

    // Domyślnie punkt używa adresu firmy.
    public bool UseCompanyAddress { get; private set; } = true;

    /// <summary>
    /// Replaces the user set while keeping existing links, so a user who stays assigned keeps their
    /// IsDefault flag. New links start with IsDefault false, and Distinct collapses repeated ids in
    /// the input.
    /// </summary>
    public void SetUsers(IReadOnlyCollection<Guid> userIds)
    {
        var wanted = userIds.Distinct().ToList();
        _users.RemoveAll(u => !wanted.Contains(u.UserId));
        _users.AddRange(wanted
            .Where(id => _users.All(u => u.UserId != id))
            .Select(id => new PointOfSaleUser(Id, id)));
    }

    public bool IsAssigned(Guid userId) => _users.Any(u => u.UserId == userId);

    /// <summary>
    /// True only for an assigned user whose link is marked default. An unassigned user gives false.
    /// </summary>
    public bool IsDefaultOf(Guid userId) => _users.Any(u => u.UserId == userId && u.IsDefault);

    /// <summary>Przypisuje lub odpina pracownika i ustawia, czy punkt jest
    /// dla niego domyślny.</summary>
    public void SetUser(Guid userId, bool assigned, bool isDefault)
    {
        // Unassigning removes the link and ignores isDefault.
        if (!assigned)
        {
            _users.RemoveAll(u => u.UserId == userId);
            return;
        }
        // An existing link is reused, so calling this for a user who is already assigned only
        // updates the default flag.
        var link = _users.FirstOrDefault(u => u.UserId == userId);
        if (link is null)
        {
            _users.Add(link = new PointOfSaleUser(Id, userId));
        }
        // The flag is set only on this point's link. Links the same user has on other points are
        // not changed here.
        link.IsDefault = isDefault;
    }
}

/// <summary>Magazyn przypisany do punktu sprzedaży.</summary>
public sealed class PointOfSaleWarehouse
{
    private PointOfSaleWarehouse() { }

    internal PointOfSaleWarehouse(Guid pointOfSaleId, Guid warehouseId)
    {
        PointOfSaleId = pointOfSaleId;
        WarehouseId = warehouseId;
    }

    public Guid PointOfSaleId { get; private set; }
    public Guid WarehouseId { get; private set; }
}

/// <summary>Przypięcie pracownika do punktu sprzedaży.</summary>
public sealed class PointOfSaleUser
{
    private PointOfSaleUser() { }

    internal PointOfSaleUser(Guid pointOfSaleId, Guid userId)
    {
        PointOfSaleId = pointOfSaleId;
        UserId = userId;
    }

    public Guid PointOfSaleId { get; private set; }
    public Guid UserId { get; private set; }

    /// <summary>Punkt domyślny pracownika.</summary>
    public bool IsDefault { get; internal set; }
}
