/*
 * Manages customer groups and which customers belong to them, working on the tracked
 * SalesDbContext sets. Member counts are derived at read time from Customer.GroupId rather than
 * stored on the group. Both bulk assignment and a single customer save end in Customer.SetGroup
 * with one inherit flag per term (payment method, term days, discount). Editing a group pushes its
 * terms to every member through ApplyGroup. A payment method goes to the reference-data check only
 * when it is new or changed.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Grupy odbiorców: CRUD + przypisywanie odbiorców. Członkostwo liczone
/// na bieżąco (<see cref="Customer.GroupId"/>). Przypisanie masowe przepisuje domyślne
/// warunki; pojedynczy zapis z zaznaczonym dziedziczeniem
/// ustawia schemat grupy (<see cref="ApplyToCustomerAsync"/>).
/// </summary>
public sealed class CustomerGroupService(SalesDbContext db, IReferenceData dictionaries)
{
    public async Task<IReadOnlyList<CustomerGroupDto>> ListAsync(CancellationToken ct)
    {
        // Liczebność członków jednym zapytaniem grupowanym (nie N+1).
        var counts = await db.Customers.AsNoTracking()
            .Where(c => c.GroupId != null)
            .GroupBy(c => c.GroupId!.Value)
            .Select(g => new { GroupId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.GroupId, x => x.Count, ct);

        var groups = await db.CustomerGroups.AsNoTracking().OrderBy(g => g.Code).ToListAsync(ct);
        // GetValueOrDefault yields 0 for groups that have no members and so no entry in counts;
        // the list is ordered by Code.
        return groups.Select(g => new CustomerGroupDto(
            g.Id, g.Code, g.Name, g.IsActive, g.PaymentMethod, g.PaymentTermDays, g.DiscountPercent,
            counts.GetValueOrDefault(g.Id))).ToList();
    }

    public async Task<Guid> CreateAsync(SaveCustomerGroupRequest request, CancellationToken ct)
    {
        // Uniqueness is checked on the value returned by CodeOf, the same value passed to the
        // constructor.
        var code = CustomerGroup.CodeOf(request.Code);
        if (await db.CustomerGroups.AnyAsync(g => g.Code == code, ct))
            throw new DomainException("customer_group_code_taken", code);

        // The current method is null, so any non-blank method is checked.
        await EnsureMethodAsync(request.PaymentMethod, null, ct);
        var group = new CustomerGroup(code, request.Name);
        group.Update(request.Name, request.IsActive, request.PaymentMethod, request.PaymentTermDays, request.DiscountPercent);
        db.CustomerGroups.Add(group);
        return group.Id;
    }

    public async Task UpdateAsync(Guid id, SaveCustomerGroupRequest request, CancellationToken ct)
    {
        var group = await db.CustomerGroups.SingleOrDefaultAsync(g => g.Id == id, ct)
            ?? throw new NotFoundException(nameof(CustomerGroup), id);

        // Passing the group's current method skips the check when the method is unchanged.
        await EnsureMethodAsync(request.PaymentMethod, group.PaymentMethod, ct);
        group.Update(request.Name, request.IsActive, request.PaymentMethod, request.PaymentTermDays, request.DiscountPercent);

        // Zmiany schematu przepisuj TYLKO do odbiorców dziedziczących daną pozycję — pole
        // wyłączone (decyzja z zapisu odbiorcy) ma zostać nietknięte.
        var members = await db.Customers.Where(c => c.GroupId == id).ToListAsync(ct);
        // Members are loaded with tracking, so the changes ApplyGroup makes are tracked by the
        // context.
        foreach (var member in members)
            member.ApplyGroup(group);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct)
    {
        var group = await db.CustomerGroups.SingleOrDefaultAsync(g => g.Id == id, ct)
            ?? throw new NotFoundException(nameof(CustomerGroup), id);
        var members = await db.Customers.CountAsync(c => c.GroupId == id, ct);
        // A group is never removed while any customer references it; the member count goes with
        // the error.
        if (members > 0)
            throw new DomainException("customer_group_in_use", members);
        db.CustomerGroups.Remove(group);
    }

    public async Task<int> AssignAsync(AssignCustomerGroupRequest request, CancellationToken ct)
    {
        CustomerGroup? target = null;
        if (request.GroupId is { } groupId)
        {
            // Only active groups can be targets; a null GroupId leaves target null, so the
            // customers are taken out of their group.
            target = await db.CustomerGroups.SingleOrDefaultAsync(g => g.Id == groupId && g.IsActive, ct)
                ?? throw new DomainException("customer_group_unknown");
        }

        // Duplicates are dropped and unknown ids are skipped, so the result counts only customers
        // found; for [a, a, b] with b missing it returns 1.
        var ids = request.CustomerIds.Distinct().ToList();
        var customers = await db.Customers.Where(c => ids.Contains(c.Id)).ToListAsync(ct);
        foreach (var customer in customers)
        {
            // This is also true when both are null. Without InheritTerms, a customer staying in
            // its group keeps its own flags, while one changing group gets all three flags false.
            var sameGroup = customer.GroupId == target?.Id;
            customer.SetGroup(target,
                inheritPaymentMethod: request.InheritTerms || (sameGroup && customer.InheritPaymentMethod),
                inheritPaymentTermDays: request.InheritTerms || (sameGroup && customer.InheritPaymentTermDays),
                inheritDiscount: request.InheritTerms || (sameGroup && customer.InheritDiscount));
        }
        return customers.Count;
    }

    /// <summary>
    /// Spójność grupy i dziedziczonych warunków przy zapisie odbiorcy: podana grupa musi istnieć
    /// i być aktywna (chyba że odbiorca już do niej należy); dziedziczenie pola = powrót do wartości
    /// grupy (decyzja UI); pole, które użytkownik nadpisał, zachowuje swoją wartość ręczną,
    /// a dziedziczenie się wyłącza.
    /// </summary>
    public async Task ApplyToCustomerAsync(Customer customer, SaveCustomerRequest request,
        (string? Method, int Term, decimal Discount)? before, CancellationToken ct)
    {
        CustomerGroup? group = null;
        if (request.GroupId is { } groupId)
        {
            group = await db.CustomerGroups.SingleOrDefaultAsync(g => g.Id == groupId, ct)
                ?? throw new DomainException("customer_group_unknown");
            // An inactive group is accepted only for a customer who already belongs to it.
            if (!group.IsActive && customer.GroupId != group.Id)
                throw new DomainException("customer_group_unknown");
        }

        // A null before snapshot marks no field as manual. Otherwise a differing value disables
        // inheritance even if it was requested: for before term 14, request 30 and
        // InheritPaymentTermDays true, term inheritance becomes false.
        var methodManual = before is not null && before.Value.Method != request.PaymentMethod;
        var termManual = before is not null && before.Value.Term != request.PaymentTermDays;
        var discountManual = before is not null && before.Value.Discount != request.DiscountPercent;

        customer.SetGroup(group,
            request.InheritPaymentMethod && !methodManual,
            request.InheritPaymentTermDays && !termManual,
            request.InheritDiscount && !discountManual);
    }

    private async Task EnsureMethodAsync(string method, string? current, CancellationToken ct)
    {
        // Blank or unchanged methods skip the reference-data call.
        if (string.IsNullOrWhiteSpace(method) || method == current)
            return;
        await dictionaries.EnsurePaymentMethodAsync(method, ct);
    }
}
