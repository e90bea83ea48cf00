/*
 * Registers the installation services on the container and sets up a separate "Operator"
 * authentication path for the administration. The given SystemDatabase and every installation
 * service are added as singletons. Backups get their own named HTTP client. An operator token
 * first passes the usual bearer checks of issuer, audience and signing key, then OnTokenValidated
 * asks OperatorService whether the session named by its "op" and "op_stamp" claims still holds.
 * The "Operator" policy accepts only that scheme and requires the "op" claim.
 */
using System.Net.Http;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

using Microsoft.AspNetCore.Http;
using PrileNix.Contracts.Api;
using PrileNix.Domain;
using PrileNix.Infrastructure.Security;
using PrileNix.Infrastructure.Licensing;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Installation
{
    public static class InstallationServiceCollectionExtensions
    {
        public static IServiceCollection AddInstallation(this IServiceCollection services, SystemDatabase system)
        {
            services.AddSingleton(system);
            services.AddSingleton<OperatorSetupCode>();
            services.AddSingleton<OperatorRecovery>();
            services.AddSingleton<OperatorService>();
            services.AddSingleton<InstalledDatabaseService>();
            services.AddSingleton<PostgresTools>();
            services.AddSingleton<DatabaseProvisioner>();
            services.AddSingleton<DatabaseStartup>();
            services.AddSingleton<BackgroundMigrations>();
            // Resolving the registered singleton makes the hosted service the same
            // BackgroundMigrations instance that others inject;
            // AddHostedService<BackgroundMigrations>() alone would create a second one.
            services.AddHostedService(sp => sp.GetRequiredService<BackgroundMigrations>());
            services.AddSingleton<ServiceSessions>();

            // On its own client — a copy of a large database can take a while to cross the wire, and must not be cut off by the default timeout.
            services.AddHttpClient("backup", c => c.Timeout = TimeSpan.FromMinutes(15));
            services.AddSingleton<Copies.IBackupStoreFactory, Copies.BackupStoreFactory>();
            services.AddSingleton<Copies.BackupService>();

            // A second scheme for the administration: its own audience, claims and policy, so the two never share a surface.
            services.AddAuthentication().AddJwtBearer("Operator");
            // The options name must equal the scheme name "Operator" for the bearer handler to
            // pick these settings up, and JwtOptions is read from the container when the options
            // are first built.
            services.AddOptions<JwtBearerOptions>("Operator").Configure<IOptions<JwtOptions>>((bearer, jwt) =>
            {
                // Claim types stay exactly as written in the token, so "op", "op_stamp" and "name"
                // are found under those names rather than remapped ones.
                bearer.MapInboundClaims = false;
                bearer.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidIssuer = jwt.Value.Issuer,
                    ValidAudience = OperatorAuthentication.Audience(jwt.Value),
                    IssuerSigningKey = jwt.Value.CreateKey(),
                    AuthenticationType = "Operator",
                    NameClaimType = "name",
                    ClockSkew = TimeSpan.FromSeconds(30)
                };
                bearer.Events = new JwtBearerEvents
                {
                    OnTokenValidated = async context =>
                    {
                        var principal = context.Principal!;
                        // A missing or non-Guid "op" claim fails TryParse and short-circuits, so
                        // no lookup is made; the stamp is passed on even when it is null.
                        bool sound = Guid.TryParse(principal.FindFirstValue("op"), out var id)
                            && await context.HttpContext.RequestServices.GetRequiredService<OperatorService>()
                                .IsValidAsync(id, principal.FindFirstValue("op_stamp"), context.HttpContext.RequestAborted);
                        // Failing here rejects an otherwise correctly signed token, for example
                        // one whose session OperatorService no longer accepts.
                        if (!sound) context.Fail("The operator session is not valid.");
                    }
                };
            });
            services.AddAuthorizationBuilder().AddPolicy("Operator", policy =>
                policy.AddAuthenticationSchemes("Operator").RequireAuthenticatedUser().RequireClaim("op"));
            return services;
        }
    }
}
