/*
 * Reads and edits the installed-database rows of the system database and keeps the in-memory
 * DatabaseCatalog in step with them. Each method opens and disposes its own context. ListAsync
 * merges stored rows with what the catalog knows: the default database, which ones are loaded,
 * blocked or unavailable. The write methods validate first, save, push the row into the catalog if
 * it is loaded, and then return a fresh read, so callers see the same shape as a listing.
 */
using System.Net.Mail;
using Microsoft.EntityFrameworkCore;
using PrileNix.Contracts.Api;
using PrileNix.Domain;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation
{
    /// <summary>
    /// LicenseLimits, Tenancy and TimeProvider are optional: without limits the plan check is
    /// skipped, without a clock the system clock is used, and Tenancy falls back to default
    /// options.
    /// </summary>
    public sealed class InstalledDatabaseService(SystemDatabase system, DatabaseCatalog catalog, LicenseLimits? limits = null, Tenancy? tenancy = null, TimeProvider? clock = null)
    {
        /// <summary>
        /// When none is injected, each access builds a new Tenancy from default TenancyOptions.
        /// </summary>
        private Tenancy Tenancy => tenancy ?? new Tenancy(new TenancyOptions());

        public async Task<IReadOnlyList<InstalledDatabaseDto>> ListAsync(CancellationToken cancellationToken)
        {
            await using SystemDbContext db = system.CreateContext();
            // Position, then creation time, then key, so rows with equal position and time still
            // come out in a fixed order.
            var rows = await db.Databases.AsNoTracking().OrderBy(d => d.Position).ThenBy(d => d.CreatedAt).ThenBy(d => d.Key).ToListAsync(cancellationToken);
            string defaultKey = catalog.Default.Key;
            // A grant whose ServiceAccessUntil is null or already past shows as no grant at all,
            // because the comparison with Now is false in both cases.
            return rows.Select(d => new InstalledDatabaseDto(
                d.Key, d.Name, d.Server, d.DatabaseName, d.IsTest, d.ScheduledJobs, d.Key == defaultKey,
                catalog.Find(d.Key) is not null, d.CreatedAt, d.CreatedBy,
                d.TestEmail, d.CopyOf, d.CopiedAt,
                ArchivedAt: d.ArchivedAt, ArchivedBy: d.ArchivedBy)
            {
                Blocked = catalog.BlockedReason(d.Key),
                Address = d.Address,
                Url = Tenancy.IsCloud && d.Address is { } a ? Tenancy.CompanyUrl(a) : null,
                Maintenance = d.Maintenance,
                MaintenanceMessage = d.MaintenanceMessage,
                Unavailable = catalog.Unavailable(d.Key) is { } state ? state.State.ToString() : null,
                UnavailableDetail = catalog.Unavailable(d.Key)?.Detail,
                ServiceAccessUntil = d.ServiceAccessUntil > Now ? d.ServiceAccessUntil : null,
                ServiceAccessBy = d.ServiceAccessUntil > Now ? d.ServiceAccessBy : null
            }).ToList();
        }

        private DateTimeOffset Now => (clock ?? TimeProvider.System).GetUtcNow();

        /// <summary>Put the database into maintenance or take it out of it, noting the operator who did so.</summary>
        public async Task<InstalledDatabaseDto> SetMaintenanceAsync(string key, SetDatabaseMaintenanceRequest request, string? operatorName, CancellationToken cancellationToken)
        {
            // A null message counts as empty, and the 500-character limit applies after trimming.
            string message = (request.Message ?? "").Trim();
            if (message.Length > 500) throw new DomainException("database_maintenance_message_long", 500);
            await using SystemDbContext db = system.CreateContext();
            var row = await db.Databases.SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                      ?? throw new NotFoundException("Database", key);
            row.Maintenance = request.On;
            // Switching maintenance off clears the message, time and operator; switching it on
            // with a blank message stores null.
            row.MaintenanceMessage = request.On && message.Length > 0 ? message : null;
            row.MaintenanceAt = request.On ? Now : null;
            row.MaintenanceBy = request.On ? operatorName : null;
            await db.SaveChangesAsync(cancellationToken);
            Refresh(row);
            // The row was just saved, so Single finds it; the whole list is read to build the
            // entry the same way a listing does.
            return (await ListAsync(cancellationToken)).Single(d => d.Key == key);
        }

        /// <summary>
        /// How long the operator may enter the database's administration unasked, as granted by its owner.
        /// Expires on its own.
        /// </summary>
        public async Task<ServiceAccessDto> ServiceAccessAsync(string key, CancellationToken cancellationToken)
        {
            await using SystemDbContext db = system.CreateContext();
            var row = await db.Databases.AsNoTracking().SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                      ?? throw new NotFoundException("Database", key);
            // Expired and absent grants both come back as nulls, with only the cloud flag filled
            // in.
            return row.ServiceAccessUntil > Now
                ? new ServiceAccessDto(row.ServiceAccessUntil, row.ServiceAccessBy, Tenancy.IsCloud)
                : new ServiceAccessDto(null, null, Tenancy.IsCloud);
        }

        public async Task<ServiceAccessDto> SetServiceAccessAsync(string key, int hours, string? grantedBy, CancellationToken cancellationToken)
        {
            // Hours run from 0 to 72; 0 revokes. For example, 24 hours granted at 10:00 UTC runs
            // until 10:00 UTC the next day.
            if (hours is < 0 or > 72) throw new DomainException("service_access_hours_invalid", 72);
            await using SystemDbContext db = system.CreateContext();
            var row = await db.Databases.SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                      ?? throw new NotFoundException("Database", key);
            row.ServiceAccessUntil = hours == 0 ? null : Now.AddHours(hours);
            row.ServiceAccessBy = hours == 0 ? null : grantedBy;
            await db.SaveChangesAsync(cancellationToken);
            Refresh(row);
            return await ServiceAccessAsync(key, cancellationToken);
        }

        /// <summary>Put the catalog back in step with what was just written, so the change shows now rather than on the next restart.</summary>
        private void Refresh(InstalledDatabase row)
        {
            // Only databases the catalog already holds are updated; rows it does not hold are left
            // out of it.
            if (catalog.Find(row.Key) is not null) catalog.Update(system.Definition(row));
        }

        /// <summary>
        /// Change how a database looks to the operators, and where it stands.
        /// Only the address is unique — the name is a caption and may repeat.
        /// </summary>
        public async Task<InstalledDatabaseDto> UpdateAsync(string key, UpdateInstalledDatabaseRequest request, CancellationToken cancellationToken)
        {
            string name = (request.Name ?? "").Trim();
            // The trimmed name must be 1 to 200 characters, so a name of only spaces is rejected.
            if (name.Length is > 200 or 0) throw new DomainException("database_name_invalid");

            await using SystemDbContext db = system.CreateContext();
            var row = await db.Databases.SingleOrDefaultAsync(d => d.Key == key, cancellationToken)
                      ?? throw new NotFoundException("Database", key);
            // Test databases do not count towards the plan's database limit; leaving test mode makes this one count.
            if (row.IsTest && !request.IsTest) limits?.EnsureCanAddDatabase();
            // The row's own key is excluded from the uniqueness check, so keeping the current
            // address is not a clash; a blank address comes back as null and clears it.
            string? address = await CheckAddressAsync(request.Address, key, cancellationToken);

            row.Address = address;
            row.Name = name;
            row.IsTest = request.IsTest;
            row.ScheduledJobs = request.ScheduledJobs;
            // An invalid test address throws here, before anything is saved.
            row.TestEmail = TestEmail(request.TestEmail);
            await db.SaveChangesAsync(cancellationToken);
            if (catalog.Find(key) is not null) catalog.Update(system.Definition(row));

            return (await ListAsync(cancellationToken)).Single(d => d.Key == key);
        }

        /// <summary>
        /// Where notices of this database go in test mode. Empty means none is set; anything else
        /// has to parse as a single address — a list or a parenthesised form would slip straight through otherwise.
        /// </summary>
        public static string? TestEmail(string? value)
        {
            string email = (value ?? "").Trim();
            if (email.Length == 0) return null;
            if (email.Length > 256 || !MailAddress.TryCreate(email, out var parsed) || parsed.Address != email)
                throw new DomainException("database_test_email_invalid");
            return email;
        }

        public async Task<string?> CheckAddressAsync(string? address, string? ownKey, CancellationToken cancellationToken)
        {
            // Normalization decides what counts as no address; null skips the lookup entirely, and
            // any other value is compared in its normalized form.
            string? value = Tenancy.Normalize(address);
            if (value is null) return null;
            await using SystemDbContext db = system.CreateContext();
            bool taken = await db.Databases.AnyAsync(d => d.Address == value && d.Key != ownKey, cancellationToken);
            if (taken) throw new DomainException("company_address_taken", value);
            return value;
        }
    }
}
