/*
 * Matches online contacts to customers, manages portal accounts keyed by normalized email, and
 * emails time-limited login links. Most writes run inside unitOfWork.ExecuteAsync, and
 * EnsureAccountCoreAsync and SendLinkAsync are shared helpers called from within it. Reads for a
 * signed-in account start with ActiveAccountAsync, which throws ForbiddenException for unknown or
 * inactive accounts. Document reads also pass RequireDocumentAccessAsync. Only the hash of a login
 * token is stored, and the raw token travels in the emailed link. SignInAsync never returns a
 * session: a usable token yields portal_setup_required and anything else yields
 * portal_link_invalid.
 */
using PrileNix.Contracts.Notifications;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;
using PrileNix.Sales.Server.Domain;
using PrileNix.Sales.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// When availability is not supplied, every registered IPortalDocumentAccess takes part in document
/// checks.
/// </summary>
public sealed class PortalService(
    SalesDbContext db,
    IUnitOfWork unitOfWork,
    INotificationService notifications,
    IPublicUrls urls,
    IConfiguration configuration,
    IEnumerable<IPortalDocumentAccess> documentAccess,
    TimeProvider clock,
    IPluginAvailability? availability = null) : ICustomerPortal
{
    private const int DocumentLimit = 200;

    /// <summary>
    /// This is read from configuration on each use and clamped to 5–1440: a missing key gives 30, a
    /// value of 2 gives 5, and 3000 gives 1440.
    /// </summary>
    private int LinkMinutes => Math.Clamp(configuration.GetValue("Portal:LinkMinutes", 30), 5, 1440);

    public Task<Guid> MatchOrCreateCustomerAsync(
        OnlineContact contact, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            // Matching tries, in order, a portal account on this email with an active customer,
            // then customer or contact email, then phone suffix, and only then creates a new
            // customer.
            var email = PortalAccount.NormalizeEmail(contact.Email);
            var linked = await db.PortalAccounts.AsNoTracking()
                .FirstOrDefaultAsync(a => a.Email == email, ct);
            // A linked account whose customer is inactive does not win here, so the search
            // continues with the other matches.
            if (linked is not null && await db.Customers.AsNoTracking()
                .AnyAsync(c => c.Id == linked.CustomerId && c.IsActive, ct))
                return linked.CustomerId;

            // Ordering by RequiresVerification puts false before true, so customers not needing
            // verification come first, and ties are broken by name.
            var contactCustomerId = await db.Customers.AsNoTracking()
                .Where(c => c.IsActive && (c.Email.ToLower() == email ||
                    c.Contacts.Any(k => k.Email != null && k.Email.ToLower() == email)))
                .OrderBy(c => c.RequiresVerification)
                .ThenBy(c => c.Name).Select(c => (Guid?)c.Id)
                .FirstOrDefaultAsync(ct);
            if (contactCustomerId is not null) return contactCustomerId.Value;

            var phone = Digits(contact.Phone);
            // Phones with fewer than seven digits skip phone matching entirely.
            if (phone.Length >= 7)
            {
                // All contact phones of active customers are loaded into memory, because Digits
                // runs client-side before the suffix comparison.
                var matches = await db.Customers.AsNoTracking().Where(c => c.IsActive)
                    .SelectMany(c => c.Contacts.Where(k => k.Phone != null)
                        .Select(k => new { c.Id, Phone = k.Phone! })).ToListAsync(ct);
                // The last up to nine digits must match. For example, "+49 170 1234567" gives the
                // suffix "701234567", and a stored "0170 1234567" reduces to "01701234567", which
                // ends with it. There is no ordering, so with several hits the list order decides.
                var matchedCustomer = matches.FirstOrDefault(p => Digits(p.Phone)
                    .EndsWith(phone[^Math.Min(9, phone.Length)..], StringComparison.Ordinal));
                if (matchedCustomer is not null) return matchedCustomer.Id;
            }

            // The new customer gets the normalized email but the phone exactly as given.
            var customer = Customer.FromOnline(contact.Name, email, contact.Phone);
            db.Customers.Add(customer);
            await db.SaveChangesAsync(ct);
            return customer.Id;
        }, cancellationToken);

    public Task EnsureAccountAsync(
        Guid customerId, string email, CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            await EnsureAccountCoreAsync(customerId, email, ct);
        }, cancellationToken);

    public async Task RequireActiveAccountAsync(Guid accountId, CancellationToken cancellationToken = default) =>
        await ActiveAccountAsync(accountId, cancellationToken);

    public Task<IReadOnlyList<PortalAccountDto>> AccountsOfAsync(
        Guid customerId, CancellationToken cancellationToken = default) =>
        AccountsAsync(customerId, cancellationToken);

    public Task<Guid> InviteAsync(
        Guid customerId, string email, string? language, string? returnPath,
        CancellationToken cancellationToken = default) =>
        InviteCoreAsync(
            customerId, email, language,
            PortalPaths.IsValid(returnPath) ? returnPath! : "/portal/", cancellationToken);

    /// <summary>
    /// The account is scoped to the customer, so an account belonging to another customer gives
    /// NotFound.
    /// </summary>
    public Task SetAccountActiveAsync(
        Guid customerId, Guid accountId, bool isActive,
        CancellationToken cancellationToken = default) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var account = await db.PortalAccounts.SingleOrDefaultAsync(
                a => a.Id == accountId && a.CustomerId == customerId, ct) ??
                throw new NotFoundException("PortalAccount", accountId);
            account.SetActive(isActive);
        }, cancellationToken);

    /// <summary>
    /// Sorting happens in the database, and mapping to DTOs happens in memory. SetupRequired is
    /// true while there is no password hash or no two-factor method.
    /// </summary>
    public async Task<IReadOnlyList<PortalAccountDto>> AccountsAsync(
        Guid customerId, CancellationToken cancellationToken) =>
        (await db.PortalAccounts.AsNoTracking().Where(a => a.CustomerId == customerId)
            .OrderBy(a => a.Email).ToListAsync(cancellationToken)).Select(a => new PortalAccountDto(
            a.Id, a.Email, a.IsActive, a.CreatedAt, a.LastLoginAt)
        {
            TwoFactor = a.TwoFactor,
            SetupRequired = a.PasswordHash is null ||
                a.TwoFactor == PortalTwoFactor.None,
            LockedUntil = a.LockedUntil,
            PhoneHint = a.Phone is null ? null : PhoneNumbers.Hint(a.Phone)
        }).ToList();

    /// <summary>
    /// This overload always returns users to "/portal/".
    /// </summary>
    public Task<Guid> InviteAsync(
        Guid customerId, InvitePortalRequest request, CancellationToken cancellationToken) =>
        InviteCoreAsync(customerId, request.Email, request.Language, "/portal/", cancellationToken);

    private Task<Guid> InviteCoreAsync(
        Guid customerId, string email, string? language, string returnPath,
        CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var customer = await db.Customers.AsNoTracking().SingleOrDefaultAsync(c => c.Id == customerId, ct) ??
                throw new NotFoundException("Customer", customerId);
            // A missing customer is NotFound, while an existing but inactive one is a domain
            // error.
            if (!customer.IsActive) throw new DomainException("customer_unknown");
            var account = await EnsureAccountCoreAsync(customerId, email, ct);
            // Inviting reactivates a previously deactivated account. The account comes back
            // tracked from EnsureAccountCoreAsync, so the change stays in the context.
            account.SetActive(true);
            await SendLinkAsync(account, customer.Name, returnPath, language, ct);
            return account.Id;
        }, cancellationToken);

    /// <summary>
    /// Unlike SetAccountActiveAsync, this does not check which customer owns the account.
    /// </summary>
    public Task SetActiveAsync(Guid accountId, bool isActive, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var account = await db.PortalAccounts.SingleOrDefaultAsync(a => a.Id == accountId, ct) ??
                throw new NotFoundException("PortalAccount", accountId);
            account.SetActive(isActive);
        }, cancellationToken);

    public Task VerifyCustomerAsync(Guid customerId, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
            (await db.Customers.SingleOrDefaultAsync(c => c.Id == customerId, ct) ??
            throw new NotFoundException("Customer", customerId)).MarkVerified(), cancellationToken);

    public Task RequestLinkAsync(LoginLinkRequest request, CancellationToken cancellationToken) =>
        unitOfWork.ExecuteAsync(async ct =>
        {
            var email = PortalAccount.NormalizeEmail(request.Email);
            var account = await db.PortalAccounts
                .SingleOrDefaultAsync(a => a.Email == email && a.IsActive, ct);
            var customer = account is null ? null : await db.Customers.AsNoTracking()
                .SingleOrDefaultAsync(c => c.Id == account.CustomerId && c.IsActive, ct);
            // An unknown or inactive account or customer ends quietly, so the caller sees the same
            // result as a sent link.
            if (account is null || customer is null) return;
            // The request's return path is checked later in SendLinkAsync.
            await SendLinkAsync(
                account, customer.Name, request.ReturnPath ?? "/portal/", request.Language, ct);
        }, cancellationToken);

    public async Task<PortalSessionDto> SignInAsync(
        PortalSessionRequest request, CancellationToken cancellationToken)
    {
        var now = clock.GetUtcNow();
        var hash = PortalLoginToken.Hash(request.Token ?? "");
        var token = await db.PortalLoginTokens.AsNoTracking()
            .SingleOrDefaultAsync(t => t.TokenHash == hash, cancellationToken);
        var account = token is null ? null : await db.PortalAccounts.AsNoTracking()
            .SingleOrDefaultAsync(a => a.Id == token.AccountId, cancellationToken);
        // the setup link is not the session yet
        if (token is not null && token.IsValid(now) && account is not null && account.IsActive)
            throw new DomainException("portal_setup_required");
        // This covers unknown, expired or otherwise invalid tokens and inactive or missing
        // accounts.
        throw new DomainException("portal_link_invalid");
    }

    public async Task<PortalProfileDto> ProfileAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await ActiveAccountAsync(accountId, cancellationToken);
        var name = await db.Customers.AsNoTracking().Where(c => c.Id == account.CustomerId)
            .Select(c => c.Name).SingleAsync(cancellationToken);
        return new PortalProfileDto(name, account.Email)
        {
            TwoFactor = account.TwoFactor,
            RecoveryCodesLeft = account.RecoveryCodes.Count,
            PhoneHint = account.Phone is null ? null : PhoneNumbers.Hint(account.Phone)
        };
    }

    public async Task<IReadOnlyList<PortalDocumentDto>> DocumentsAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var account = await ActiveAccountAsync(accountId, cancellationToken);
        await RequireDocumentAccessAsync(account, cancellationToken);
        // Documents come newest first, with at most DocumentLimit rows.
        return await db.Documents.AsNoTracking().Where(d => d.CustomerId == account.CustomerId)
            .OrderByDescending(d => d.IssuedAt).Take(DocumentLimit)
            .Select(d => new PortalDocumentDto(
                d.Id, d.Number, d.Type, d.IssuedAt, d.GrossTotal, d.SourceNumber))
            .ToListAsync(cancellationToken);
    }

    public async Task<Guid> OwnDocumentAsync(Guid accountId, Guid documentId, CancellationToken cancellationToken)
    {
        var account = await ActiveAccountAsync(accountId, cancellationToken);
        await RequireDocumentAccessAsync(account, cancellationToken);
        // The document id is echoed back only when it belongs to the account's customer. Another
        // customer's document raises NotFound, exactly like a nonexistent one.
        return await db.Documents.AsNoTracking().AnyAsync(
            d => d.Id == documentId && d.CustomerId == account.CustomerId,
            cancellationToken) ? documentId : throw new NotFoundException("SalesDocument", documentId);
    }

    private async Task RequireDocumentAccessAsync(
        PortalAccount account, CancellationToken cancellationToken)
    {
        // A provider is skipped only when availability exists and reports it unavailable. Each
        // remaining provider must allow access, the first refusal throws, and with no providers
        // access passes.
        foreach (var access in documentAccess
            .Where(a => availability?.IsAvailable(a) != false))
        {
            if (!await access.CanSeeDocumentsAsync(
                account.Id, account.CustomerId, cancellationToken))
                throw new ForbiddenException();
        }
    }

    /// <summary>
    /// The account is loaded without tracking, so callers cannot save changes made to the returned
    /// entity through this context.
    /// </summary>
    public async Task<PortalAccount> ActiveAccountAsync(Guid accountId, CancellationToken cancellationToken) =>
        await db.PortalAccounts.AsNoTracking()
            .SingleOrDefaultAsync(a => a.Id == accountId && a.IsActive, cancellationToken) ??
        throw new ForbiddenException();

    private async Task<PortalAccount> EnsureAccountCoreAsync(
        Guid customerId, string email, CancellationToken ct)
    {
        var normalized = PortalAccount.NormalizeEmail(email);
        // Email is the unique account key across all customers.
        var account = await db.PortalAccounts.SingleOrDefaultAsync(a => a.Email == normalized, ct);
        if (account is null)
        {
            account = new PortalAccount(customerId, normalized, clock.GetUtcNow());
            db.PortalAccounts.Add(account);
            // A new account is saved immediately, so callers get a persisted Id before sending a
            // link.
            await db.SaveChangesAsync(ct);
        }
        else if (account.CustomerId != customerId)
        {
            // An existing account on this email for a different customer is refused rather than
            // moved. For the same customer, the existing account is returned unchanged.
            throw new DomainException("portal_email_taken", normalized);
        }
        return account;
    }

    private async Task SendLinkAsync(
        PortalAccount account, string customerName, string returnPath,
        string? language, CancellationToken cancellationToken)
    {
        // This check is repeated here because RequestLinkAsync passes the caller's path unchecked.
        if (!PortalPaths.IsValid(returnPath)) returnPath = "/portal/";
        var now = clock.GetUtcNow();
        // Only the hash is stored, and the raw value appears solely in the link.
        var (raw, hash) = PortalLoginToken.NewToken();
        db.PortalLoginTokens.Add(new PortalLoginToken(
            account.Id, hash, now, now.AddMinutes(LinkMinutes)));
        await db.SaveChangesAsync(cancellationToken);
        // The language is trimmed, lowercased and cut to two characters: " DE-de " becomes "de",
        // and a one-letter value stays as it is.
        var normalizedLanguage = string.IsNullOrWhiteSpace(language)
            ? null : language.Trim().ToLowerInvariant()[..Math.Min(2, language.Trim().Length)];
        // The token, return path and language go after "#", and the setup page path is derived
        // from returnPath.
        var link = $"{urls.App(PortalPaths.SetupPathFor(returnPath))}#token={raw}&return={Uri.EscapeDataString(returnPath)}"
            + (normalizedLanguage is null ? "" : $"&lang={normalizedLanguage}");
        // The recipient is the account's email, and the reference is built from that email.
        await notifications.EnqueueAsync(new()
        {
            Template = "sales.portal_login",
            OnlyPreferredChannel = true,
            Recipient = new(customerName, account.Email, null, null, account.CustomerId, "email"),
            Language = normalizedLanguage,
            Parameters = new Dictionary<string, string>
            {
                ["link"] = link,
                ["minutes"] = LinkMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["name"] = customerName
            },
            Reference = $"sales.portal:{account.Email}"
        }, cancellationToken);
    }

    /// <summary>
    /// Only ASCII 0–9 are kept, and null gives an empty string.
    /// </summary>
    private static string Digits(string? value) =>
        new((value ?? "").Where(char.IsAsciiDigit).ToArray());
}
