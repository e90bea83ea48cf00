using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using PrileNix.Contracts.Server;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>
/// The Finance module's database context. Owns the <c>settlements</c>
/// subledger, the <c>cost_documents</c> import and the cash desk
/// (<c>registers</c>, <c>cash_reports</c>, <c>operations</c>, <c>allocations</c>).
/// </summary>
public sealed class FinanceDbContext(IDbSession session) : PluginDbContext(session)
{
    /// <inheritdoc />
    public override string Schema => "finance";

    /// <summary>Settlement entries (receivables and payables).</summary>
    public DbSet<Settlement> Settlements => Set<Settlement>();

    /// <summary>Imported cost documents.</summary>
    public DbSet<CostDocument> CostDocuments => Set<CostDocument>();

    /// <summary>Cost article catalog.</summary>
    public DbSet<CostCategory> CostCategories => Set<CostCategory>();

    /// <summary>Costs attachments.</summary>
    public DbSet<CostAttachment> CostAttachments => Set<CostAttachment>();

    /// <summary>Settlement allocations.</summary>
    public DbSet<Allocation> Allocations => Set<Allocation>();

    /// <summary>Cash registers.</summary>
    public DbSet<Register> Registers => Set<Register>();

    /// <summary>Cash reports.</summary>
    public DbSet<CashReport> CashReports => Set<CashReport>();

    /// <summary>Cash operations.</summary>
    public DbSet<CashOperation> Operations => Set<CashOperation>();

    /// <summary>Accounting notes (manual journal postings).</summary>
    public DbSet<AccountingNote> AccountingNotes => Set<AccountingNote>();

    /// <summary>Defect compensation documents.</summary>
    public DbSet<Compensation> Compensations => Set<Compensation>();

    /// <summary>Compensation document lines.</summary>
    public DbSet<CompensationLine> CompensationLines => Set<CompensationLine>();
}

/// <summary>Design-time factory for the <c>dotnet ef</c> tooling.</summary>
public sealed class FinanceDbContextDesignTimeFactory : IDesignTimeDbContextFactory<FinanceDbContext>
{
    /// <summary>Creates the context.</summary>
    public FinanceDbContext CreateDbContext(string[] args) => new(new DesignTimeDbSession());
}
