/*
 * Reads the KSeF token, preferring plugin secrets and otherwise moving an older token out of
 * ksef.credentials. The result is cached per instance. StatusAsync combines the token presence
 * with the current endpoint, and looks up the seller NIP only for an anonymized endpoint.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Ksef.Contracts;
using PrileNix.Ksef.Server.Domain;
using PrileNix.Ksef.Server.Infrastructure;

namespace PrileNix.Ksef.Server.Application;

/// <summary>
/// Token KSeF. Do 2027.1 trzymany w ksef.credentials, od tej wersji w sekretach wtyczki.
/// </summary>
public sealed class KsefTokenService(KsefDbContext db, IPluginSecrets secrets, IPluginSecretsWriter writer,
    IDataProtectionProvider protection, KsefEnvironment environment, IServiceProvider services, ILogger<KsefTokenService> logger)
{
    /// <summary>
    /// Ochrona tokenu zapisanego jeszcze w ksef.credentials.
    /// </summary>
    private IDataProtector LegacyProtector => protection.CreateProtector("PrileNix.Ksef.Token");

    /// <summary>
    /// Set after the first lookup, so even a null result is cached and later calls skip both
    /// stores.
    /// </summary>
    private bool _loaded;
    private string? _stored;

    public async Task<string?> GetAsync(CancellationToken cancellationToken)
    {
        if (_loaded) return _stored;

        // The legacy table is read only when the plugin secret is null, so the migration runs at
        // most once per instance.
        _stored = await secrets.GetAsync("ksef", "token", cancellationToken)
            ?? await MoveLegacyAsync(cancellationToken);
        _loaded = true;
        return _stored;
    }

    public async Task<KsefTokenStatusDto> StatusAsync(CancellationToken cancellationToken)
    {
        var token = await GetAsync(cancellationToken);
        var endpoint = await environment.GetAsync(cancellationToken);

        var stored = token is not null;

        // The seller NIP is looked up only for an anonymized endpoint, and otherwise it stays
        // null.
        return new(stored, null, null, endpoint.Name,
            endpoint.Anonymized ? await SellerNipOrNullAsync(cancellationToken) : null);
    }

    /// <returns>NIP sprzedawcy albo null, gdy nie da się go ustalić</returns>
    private async Task<string?> SellerNipOrNullAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only a DomainException becomes null; any other exception from SellerNipAsync
            // propagates to the caller.
            return await services.GetRequiredService<KsefSendService>().SellerNipAsync(cancellationToken);
        }
        catch (DomainException)
        {
            return null;
        }
    }

    /// <summary>
    /// Przenosi token ze starego miejsca do sekretów wtyczki i usuwa go z tabeli.
    /// </summary>
    private async Task<string?> MoveLegacyAsync(CancellationToken cancellationToken)
    {
        var protectedToken = await db.Credentials.AsNoTracking()
            .Where(c => c.Id == KsefCredential.SingleId)
            .Select(c => c.ProtectedToken)
            .SingleOrDefaultAsync(cancellationToken);

        // No row, or an empty protected value, means there is nothing to move.
        if (string.IsNullOrEmpty(protectedToken)) return null;

        string token;
        try
        {
            token = LegacyProtector.Unprotect(protectedToken);
        }
        catch (System.Security.Cryptography.CryptographicException e)
        {
            // The legacy row is left untouched here, so a later instance will try to decrypt it
            // again.
            logger.LogWarning(e, "The KSeF token of the earlier company settings cannot be decrypted; enter it in the KSeF plugin settings.");
            return null;
        }

        // The secret is written before the row is deleted, so if SetAsync throws, the legacy copy
        // still exists.
        await writer.SetAsync("ksef", "token", token, cancellationToken);
        await db.Credentials.Where(c => c.Id == KsefCredential.SingleId).ExecuteDeleteAsync(cancellationToken);
        logger.LogInformation("The KSeF token was moved from the company settings to the KSeF plugin settings.");

        return token;
    }
}
