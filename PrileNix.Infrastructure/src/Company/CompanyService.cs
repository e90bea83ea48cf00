using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Printing;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Company;

/// <summary>
/// The company master data: the singleton profile and the bank-account book behind
/// <see cref="ICompanyProfile"/> and <see cref="ICompanySetup"/>.
/// </summary>
/// <remarks>
/// The profile is one <c>CompanySettings</c> row on <see cref="CoreDbContext"/>, created the first time
/// someone saves; the logo (≤512 KiB) is stored in the same row. The bank accounts carry a name, a
/// number, a bank, a SWIFT and a currency, with one default.
/// </remarks>
public sealed class CompanyService : ICompanyProfile, ICompanySetup
{
    private readonly CoreDbContext db;
    private readonly IReferenceData dictionaries;
    private readonly TimeProvider clock;

    /// <summary>The largest logo accepted, in bytes.</summary>
    private const int MaxLogoBytes = 512 * 1024;

    public CompanyService(CoreDbContext db, IReferenceData dictionaries, TimeProvider clock)
    {
        this.db = db;
        this.dictionaries = dictionaries;
        this.clock = clock;
    }

    /// <summary>An installation that has never had its profile saved has the defaults.</summary>
    public async Task<CompanySettingsDto> GetAsync(CancellationToken cancellationToken)
    {
        var row = await db.CompanySettings.AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken) ?? new CompanySettings();

        return new CompanySettingsDto
        {
            Name = row.Name,
            Street = row.Street,
            PostalCode = row.PostalCode,
            City = row.City,
            Country = row.Country,
            TaxId = row.TaxId,
            Email = row.Email,
            Phone = row.Phone,
            DocumentFooter = row.DocumentFooter,
            HasLogo = row.Logo is { Length: > 0 },
        };
    }

    /// <summary>The profile only — the logo travels through <see cref="SetLogoAsync"/>.</summary>
    public async Task SaveAsync(CompanySettingsDto request, CancellationToken cancellationToken)
    {
        // Trimmed before the 1000-character check, so surrounding whitespace does not count. A
        // rejected footer changes nothing, because the row is not loaded yet.
        var footer = Clean(request.DocumentFooter);
        if (footer is not null && footer.Length > 1000)
        {
            throw new DomainException("company_footer_too_long", 1000);
        }

        var row = await LoadForUpdateAsync(cancellationToken);
        row.Name = Guard.NotEmpty(request.Name, nameof(request.Name));
        row.Street = Clean(request.Street);
        row.PostalCode = Clean(request.PostalCode);
        row.City = Clean(request.City);
        row.Country = Clean(request.Country);
        row.TaxId = Clean(request.TaxId);
        row.Email = Clean(request.Email);
        row.Phone = Clean(request.Phone);
        row.DocumentFooter = footer;
        row.UpdatedAt = clock.GetUtcNow();
    }

    /// <summary>Null removes the logo and the documents fall back to their built-in one.</summary>
    /// <remarks>
    /// Checks the actual picture, not merely the value the browser declared, and accepts only the two
    /// formats it is asked for — PNG and JPEG.
    /// </remarks>
    public async Task SetLogoAsync(string? dataUrl, CancellationToken cancellationToken)
    {
        byte[]? logo = null;

        if (!string.IsNullOrEmpty(dataUrl))
        {
            // The header is cut at the first comma. A data URL carries one by definition, and Base64
            // never contains one.
            int header = dataUrl.IndexOf(',', StringComparison.Ordinal);
            try
            {
                // Without a comma the whole string is taken as Base64. Malformed Base64 is
                // reported as company_logo_invalid, not as a FormatException.
                logo = Convert.FromBase64String(header >= 0 ? dataUrl[(header + 1)..] : dataUrl);
            }
            catch (FormatException)
            {
                throw new DomainException("company_logo_invalid");
            }

            // PNG files open with 0x89 'P' 'N' 'G' and JPEG files with FF D8 FF. The media type
            // declared in the header is ignored.
            var isPng = logo.Length > 8 && logo[0] == 0x89 && logo[1] == 0x50 && logo[2] == 0x4E && logo[3] == 0x47;
            var isJpeg = logo.Length > 3 && logo[0] == 0xFF && logo[1] == 0xD8 && logo[2] == 0xFF;
            // The 512 KiB (524,288-byte) limit applies to the decoded bytes, so the Base64 text
            // may be about a third longer.
            if ((!isPng && !isJpeg) || logo.Length > MaxLogoBytes)
            {
                throw new DomainException("company_logo_invalid");
            }
        }

        // The row is loaded only after validation, so a rejected logo neither changes nor creates
        // it.
        var row = await LoadForUpdateAsync(cancellationToken);
        row.Logo = logo;
        row.UpdatedAt = clock.GetUtcNow();
    }

    /// <summary>The stored logo, for the settings preview and downloading it to place on a page.</summary>
    public Task<byte[]?> GetLogoAsync(CancellationToken cancellationToken) =>
        db.CompanySettings.AsNoTracking().Select(s => s.Logo).FirstOrDefaultAsync(cancellationToken);

    /// <summary>The bank accounts, in the order the company keeps them.</summary>
    public async Task<IReadOnlyList<BankAccountDto>> GetBankAccountsAsync(CancellationToken cancellationToken) =>
        (await db.BankAccounts.AsNoTracking()
            .OrderBy(a => a.Order)
            .ThenBy(a => a.Name)
            .ToListAsync(cancellationToken))
        .Select(ToDto)
        .ToList();

    public async Task<BankAccountDto> CreateBankAccountAsync(SaveBankAccountRequest request,
        CancellationToken cancellationToken)
    {
        // The limit of 20 counts every account and is checked first. The wizard's loop goes
        // through here too.
        if (await db.BankAccounts.CountAsync(cancellationToken) >= 20)
        {
            throw new DomainException("bank_account_limit", 20);
        }

        // Placeholders only. The entry reaches the context only after Apply has passed.
        var account = new BankAccountEntry { Name = "", Number = "" };
        await EnsureCurrencyAsync(request.Currency, cancellationToken);
        Apply(account, request);

        // With no default yet, this account becomes the default whatever was asked.
        var anyAccounts = await db.BankAccounts.AnyAsync(a => a.IsDefault, cancellationToken);
        // This checks for an existing default, not for existing accounts, so accounts without a
        // default hand it to the new one.
        account.IsDefault = request.IsDefault || !anyAccounts;
        if (account.IsDefault)
        {
            // ClearDefaultAsync saves on its own before the new account is added, so the final
            // save leaves exactly one default.
            await ClearDefaultAsync(cancellationToken);
        }

        db.BankAccounts.Add(account);
        await db.SaveChangesAsync(cancellationToken);

        return ToDto(account);
    }

    public async Task<BankAccountDto> UpdateBankAccountAsync(Guid id, SaveBankAccountRequest request,
        CancellationToken cancellationToken)
    {
        var account = await db.BankAccounts.FindAsync([id], cancellationToken)
            ?? throw new NotFoundException("BankAccount", id);

        // An unchanged currency (trimmed, case ignored) skips the active check, so an account
        // keeps a currency that has since been deactivated.
        if (!string.Equals(account.Currency, request.Currency?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            await EnsureCurrencyAsync(request.Currency, cancellationToken);
        }

        Apply(account, request);
        // Unticking IsDefault on the current default does nothing. The default moves only when
        // another account takes it or it is deleted.
        if (request.IsDefault && !account.IsDefault)
        {
            await ClearDefaultAsync(cancellationToken);
            account.IsDefault = true;
        }

        await db.SaveChangesAsync(cancellationToken);

        return ToDto(account);
    }

    public async Task DeleteBankAccountAsync(Guid id, CancellationToken cancellationToken)
    {
        var account = await db.BankAccounts.FindAsync([id], cancellationToken)
            ?? throw new NotFoundException("BankAccount", id);

        db.BankAccounts.Remove(account);
        // Saved first, so the removed account cannot be picked as its own successor.
        await db.SaveChangesAsync(cancellationToken);

        // When the default goes, the first remaining account takes its place.
        if (!account.IsDefault)
        {
            return;
        }

        // Same order as the list: Order, then Name. With no accounts left there is no default.
        var next = await db.BankAccounts
            .OrderBy(a => a.Order)
            .ThenBy(a => a.Name)
            .FirstOrDefaultAsync(cancellationToken);

        if (next is not null)
        {
            next.IsDefault = true;
            await db.SaveChangesAsync(cancellationToken);
        }
    }

    /// <summary>The seller section of every printout, served through <see cref="ICompanyProfile"/>.</summary>
    public async Task<CompanyInfo> GetInfoAsync(CancellationToken cancellationToken)
    {
        var row = await db.CompanySettings.AsNoTracking()
            .FirstOrDefaultAsync(cancellationToken) ?? new CompanySettings();

        var accounts = await db.BankAccounts.AsNoTracking()
            .OrderBy(a => a.Order)
            .ThenBy(a => a.Name)
            .ToListAsync(cancellationToken);

        return new CompanyInfo(
            row.Name,
            new CompanyAddress(row.Street, row.PostalCode, row.City, row.Country),
            row.TaxId,
            row.Email,
            row.Phone,
            row.Logo)
        {
            DocumentFooter = row.DocumentFooter,
            BankAccounts = accounts.Select(a => new CompanyBankAccount(
                    a.Name, a.Number, a.BankName, a.Swift, a.Currency, a.IsDefault))
                .ToList(),
        };
    }

    /// <summary>
    /// Explicit because the public GetAsync already returns the settings DTO. Printing callers get
    /// the CompanyInfo form.
    /// </summary>
    Task<CompanyInfo> ICompanyProfile.GetAsync(CancellationToken cancellationToken) => GetInfoAsync(cancellationToken);

    /// <summary>Writes the setup wizard's data over the profile and the account book.</summary>
    /// <remarks>
    /// The profile gets the name, the tax id and the address; <see cref="Guard.NotEmpty"/> refuses an
    /// empty name.
    ///
    /// The accounts are appended after what the register already has; an account whose number (spaces
    /// and case ignored) is already there is skipped.
    /// </remarks>
    public async Task ApplyAsync(CompanySetupData data, CancellationToken cancellationToken)
    {
        var row = await LoadForUpdateAsync(cancellationToken);
        row.Name = Guard.NotEmpty(data.Name, nameof(data.Name)).Trim();
        row.TaxId = Clean(data.TaxId);
        row.Street = Clean(data.Address.Street);
        row.PostalCode = Clean(data.Address.PostalCode);
        row.City = Clean(data.Address.City);
        row.Country = Clean(data.Address.Country);
        row.UpdatedAt = clock.GetUtcNow();
        // Saved before the accounts, each of which saves itself. A failing account leaves the
        // profile and the earlier accounts stored.
        await db.SaveChangesAsync(cancellationToken);

        var known = (await db.BankAccounts.Select(a => a.Number).ToListAsync(cancellationToken))
            .Select(Compact)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Numbering continues from the count of distinct stored numbers. With three stored, new
        // accounts get Order 3, 4 and so on.
        var order = known.Count;

        foreach (var account in data.BankAccounts.Where(a => !string.IsNullOrWhiteSpace(a.Number)))
        {
            // False for a number already stored or seen earlier in this list, so repeats within
            // the wizard's data are skipped too.
            if (!known.Add(Compact(account.Number)))
            {
                continue; // already in the register — from an earlier pass of the wizard, or by hand
            }

            // The normal create path applies the limit, the currency checks and the default rule.
            // Of several accounts flagged default, the last one wins.
            await CreateBankAccountAsync(new SaveBankAccountRequest
            {
                Name = account.Name,
                Number = account.Number.Trim(),
                BankName = account.BankName,
                Swift = account.Swift,
                Currency = account.Currency,
                IsDefault = account.IsDefault,
                Order = order++,
            }, cancellationToken);
        }
    }

    /// <summary>Spaces and case mean nothing when comparing account numbers.</summary>
    private static string Compact(string number) => number.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();

    private async Task ClearDefaultAsync(CancellationToken cancellationToken)
    {
        foreach (var row in await db.BankAccounts
                     .Where(a => a.IsDefault)
                     .ToListAsync(cancellationToken))
        {
            row.IsDefault = false;
        }

        await db.SaveChangesAsync(cancellationToken);
    }

    private async Task EnsureCurrencyAsync(string? code, CancellationToken cancellationToken)
    {
        // A null code stays null and matches nothing, so a missing currency is rejected.
        var currency = code?.Trim().ToUpperInvariant();
        var known = (await dictionaries.GetCurrenciesAsync(cancellationToken))
            .Any(c => c.Code == currency && c.IsActive);

        if (!known)
        {
            throw new DomainException("bank_account_invalid_currency");
        }
    }

    /// <summary>Checks the number's shape (8–34 letters and digits, spaces ignored) and the currency code; the SWIFT is optional.</summary>
    private static void Apply(BankAccountEntry account, SaveBankAccountRequest request)
    {
        var number = Guard.NotEmpty(request.Number, nameof(request.Number));
        // Only the check uses the compact form, and the number is stored with its inner spaces.
        // For example, "PL61 1090 1014" compacts to 12 characters and passes.
        var compact = number.Replace(" ", "", StringComparison.Ordinal);
        if (compact.Length is < 8 or > 34 || !compact.All(char.IsLetterOrDigit))
        {
            throw new DomainException("bank_account_invalid_number");
        }

        var currency = (request.Currency ?? "").Trim().ToUpperInvariant();
        // Null becomes an empty string and fails the length test. " usd " becomes "USD" and
        // passes.
        if (currency.Length != 3 || !currency.All(char.IsAsciiLetterUpper))
        {
            throw new DomainException("bank_account_invalid_currency");
        }

        account.Name = Guard.NotEmpty(request.Name, nameof(request.Name));
        account.Number = number;
        account.BankName = Clean(request.BankName);
        account.Swift = Clean(request.Swift)?.ToUpperInvariant();
        account.Currency = currency;
        account.Order = request.Order;
    }

    private static BankAccountDto ToDto(BankAccountEntry account) =>
        new(account.Id, account.Name, account.Number, account.BankName, account.Swift,
            account.Currency, account.IsDefault, account.Order);

    /// <summary>The one row, created on the first save.</summary>
    private async Task<CompanySettings> LoadForUpdateAsync(CancellationToken cancellationToken)
    {
        // Tracked, unlike the reads. A new row is only added here and is written by the next
        // SaveChangesAsync.
        var row = await db.CompanySettings.FirstOrDefaultAsync(cancellationToken);
        if (row is null)
        {
            row = new CompanySettings();
            db.CompanySettings.Add(row);
        }

        return row;
    }

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
