/*
 * Writes imported customer groups, customers and sales documents into the sales database, one
 * entity per call, each saved at once with its own SaveChangesAsync. Group codes and document
 * numbers are checked against existing rows first, and a clash throws a DomainException. Two
 * lookup methods take lists of document numbers or KsefNumber values, trim and deduplicate them,
 * and map them to existing documents. A caller can use these maps to skip or link documents before
 * creating them.
 */
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Import grup kontrahentów, kontrahentów i dokumentów sprzedaży
/// z zewnętrznego systemu.
/// </summary>
internal sealed class SalesImportService(SalesDbContext db, ICustomFieldService customFields) : ISalesImport
{
    public async Task<Guid> CreateCustomerGroupAsync(
        ImportedCustomerGroup group,
        CancellationToken cancellationToken = default)
    {
        // The uniqueness check compares the value returned by CodeOf, which is also the code
        // passed to the new entity.
        var code = CustomerGroup.CodeOf(group.Code);
        if (await db.CustomerGroups.AnyAsync(g => g.Code == code, cancellationToken))
        {
            throw new DomainException("customer_group_code_taken", code);
        }

        var entity = new CustomerGroup(code, group.Name);
        // The constructor takes only code and name, so payment method, term days and discount are
        // applied through Update.
        entity.Update(group.Name, true, group.PaymentMethod,
            group.PaymentTermDays, group.DiscountPercent);
        db.CustomerGroups.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        return entity.Id;
    }

    public async Task<Guid> CreateCustomerAsync(
        ImportedCustomer data,
        CancellationToken cancellationToken = default)
    {
        var name = data.Name.Trim();
        // The name is trimmed and then cut to at most 200 characters; a 250-character name keeps
        // its first 200.
        var customer = new Customer(name[..Math.Min(200, name.Length)]);
        customer.Update(customer.Name, data.TaxId, data.Email, data.Street,
            data.PostalCode, data.City, data.IsActive);
        // A customer imported with no roles is classified as Recipient.
        customer.Classify(CustomerType.Local,
            data.Roles == CustomerRoles.None ? CustomerRoles.Recipient : data.Roles);
        customer.SetTerms(data.CreditLimit, data.PaymentTermDays, data.PaymentMethod,
            data.DiscountPercent);
        if (data.GroupId is { } groupId)
        {
            // SingleAsync throws if the group id does not exist, so nothing is added or saved for
            // this customer.
            var group = await db.CustomerGroups.SingleAsync(g => g.Id == groupId, cancellationToken);
            // Import zachowuje dane z zewnętrznego systemu — bez dziedziczenia.
            customer.SetGroup(group, false, false, false);
        }

        customer.SetRegon(data.Regon);
        // The normalization service is called only when there are fields, so an empty set leaves
        // custom fields untouched.
        if (data.CustomFields.Count > 0)
        {
            customer.SetCustomFields(await customFields.NormalizeAsync(
                "sales.customer", data.CustomFields, cancellationToken: cancellationToken));
        }

        foreach (var address in data.Addresses)
        {
            customer.AddDeliveryAddress(new AddressData(
                address.Name, address.Street, address.PostalCode, address.City,
                address.Country, address.Note, address.IsDefault));
        }

        foreach (var contact in data.Contacts)
        {
            customer.AddContact(new ContactData(contact.Name, contact.Position,
                contact.Email, contact.Phone, contact.Note));
        }

        db.Customers.Add(customer);
        await db.SaveChangesAsync(cancellationToken);
        return customer.Id;
    }

    public Task<bool> HasCustomersAsync(CancellationToken cancellationToken = default)
        => db.Customers.AnyAsync(cancellationToken);

    /// <summary>
    /// Forcing Settled to false makes CreateDocumentAsync build the entity through
    /// SalesDocument.Archive.
    /// </summary>
    public Task<Guid> CreateArchiveDocumentAsync(
        ImportedDocument document,
        CancellationToken cancellationToken = default)
        => CreateDocumentAsync(document with { Settled = false }, cancellationToken);

    public async Task<IReadOnlyDictionary<string, SalesDocumentLinkDto>> ExistingByKsefAsync(
        IReadOnlyCollection<string> ksefNumbers,
        CancellationToken cancellationToken = default)
    {
        var wanted = ksefNumbers.Select(n => n.Trim()).Distinct().ToList();
        // Filtering runs in the database, and grouping runs in memory by KsefNumber. When several
        // documents share a number, the first row returned is kept. Input is trimmed, but stored
        // values are compared as they are.
        return (await db.Documents.AsNoTracking()
                .Where(d => d.KsefNumber != null && wanted.Contains(d.KsefNumber))
                .Select(d => new { d.KsefNumber, d.Id, d.Number, d.Type, d.IssuedAt, d.GrossTotal })
                .ToListAsync(cancellationToken))
            .GroupBy(d => d.KsefNumber!)
            .ToDictionary(
                g => g.Key,
                g => g.Select(d => new SalesDocumentLinkDto(d.Id, d.Number, d.Type, d.IssuedAt, d.GrossTotal)).First());
    }

    public async Task<Guid> CreateDocumentAsync(
        ImportedDocument document,
        CancellationToken cancellationToken = default)
    {
        var number = document.Number.Trim();
        if (await db.Documents.AnyAsync(d => d.Number == number, cancellationToken))
        {
            throw new DomainException("document_number_taken", number);
        }

        Guid? correctedId = document.CorrectedDocumentId;
        // With no explicit target id, the corrected document is found by its trimmed number. A
        // missing match gives null, and several matches make SingleOrDefaultAsync throw.
        if (correctedId is null && document.CorrectedNumber?.Length > 0)
        {
            var correctedNumber = document.CorrectedNumber.Trim();
            correctedId = await db.Documents.Where(d => d.Number == correctedNumber).Select(d => (Guid?)d.Id).SingleOrDefaultAsync(cancellationToken);
        }
        // If another document already points to this target as its correction, the new document is
        // stored without a correction link.
        if (correctedId is { } known && await db.Documents.AnyAsync(d => d.CorrectedDocumentId == known, cancellationToken))
        {
            correctedId = null;
        }

        SalesDocument entity;
        if (document.Settled)
        {
            // Łańcuch korekt łączy korektę ze źródłem.
            var originalId = correctedId is { } cid
                ? await db.Documents.Where(d => d.Id == cid).Select(d => d.OriginalDocumentId ?? d.Id).SingleAsync(cancellationToken)
                : (Guid?)null;
            entity = SalesDocument.Imported(document, correctedId, originalId);
        }
        else
        {
            entity = SalesDocument.Archive(document, correctedId);
        }

        db.Documents.Add(entity);
        await db.SaveChangesAsync(cancellationToken);
        return entity.Id;
    }

    public async Task<IReadOnlyDictionary<string, Guid>> ExistingDocumentsAsync(
        IReadOnlyCollection<string> numbers,
        CancellationToken cancellationToken = default)
    {
        var wanted = numbers.Select(n => n.Trim()).Distinct().ToList();
        // Stored numbers are matched as they are. ToDictionaryAsync throws if two matching
        // documents share a number.
        return await db.Documents.AsNoTracking()
            .Where(d => wanted.Contains(d.Number))
            .ToDictionaryAsync(d => d.Number, d => d.Id, cancellationToken);
    }
}
