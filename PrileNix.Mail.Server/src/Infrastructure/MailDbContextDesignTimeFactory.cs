/*
 * Builds the context for EF design-time tools such as migrations, using a design-time session in
 * place of a runtime one.
 */
using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Contracts.Server;

namespace PrileNix.Mail.Server.Infrastructure;

/// <inheritdoc />
public sealed class MailDbContextDesignTimeFactory : IDesignTimeDbContextFactory<MailDbContext>
{
    public MailDbContext CreateDbContext(string[] args) => new(new DesignTimeDbSession());
}
