/*
 * Maps shortage reasons to a table keyed by their short code and seeds five fixed reasons, whose
 * Order values are spaced ten apart.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Sales.Server.Domain;

namespace PrileNix.Sales.Server.Infrastructure;

internal sealed class ShortageReasonConfiguration : IEntityTypeConfiguration<ShortageReason> {
    public void Configure(EntityTypeBuilder<ShortageReason> builder) {
        builder.ToTable("shortage_reasons");

        // The code string itself is the primary key, so each seeded code must be unique and at
        // most 16 characters long.
        builder.HasKey(r => r.Code);

        builder.Property(r => r.Code).HasMaxLength(16);
        builder.Property(r => r.Name).HasMaxLength(100);

        // HasData rows are managed through migrations: editing or removing one here produces
        // update or delete statements in the next migration.
        builder.HasData(
            new ShortageReason { Code = "BRAK",   Name = "Brak towaru",          Order = 10 },
            new ShortageReason { Code = "USZK",   Name = "Towar uszkodzony",     Order = 20 },
            new ShortageReason { Code = "KLIENT", Name = "Klient zrezygnował",   Order = 30 },
            new ShortageReason { Code = "WAGA",   Name = "Poza tolerancją",      Order = 40 },
            new ShortageReason { Code = "INNE",   Name = "Inna przyczyna",       Order = 50 });
    }
}
