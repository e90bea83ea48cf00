using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PrileNix.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Data-only migration: inserts the constant reference row vat_rates.0tf
    /// (scope Export0, 0% SYVARIO, IsActive=false, Order=43) into core.vat_rates. No DDL.
    ///
    /// Idempotent: ON CONFLICT ("Code") DO NOTHING. The down-migration deletes the row by
    /// its Code = '0tf'.
    /// </summary>
    [DbContext(typeof(CoreDbContext))]
    [Migration("20261203150000_SyvarioVatRate")]
    public class SyvarioVatRate : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ON CONFLICT ("Code") needs a unique constraint or index on "Code", or PostgreSQL
            // rejects the statement. An existing 0tf row keeps its current values, since nothing
            // here updates it.
            migrationBuilder.Sql(@"INSERT INTO core.vat_rates (""Code"", ""Names"", ""IsActive"", ""Order"", ""Rate"", ""Kind"", ""ValidFrom"", ""ValidTo"") VALUES
('0tf', '{""pl"":""0% SYVARIO"",""en"":""0% SYVARIO"",""uk"":""0% SYVARIO"",""be"":""0% SYVARIO""}', FALSE, 43, 0, 'Export0', DATE '2011-01-01', NULL)
ON CONFLICT (""Code"") DO NOTHING;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Matches on Code alone, so the row is removed whatever its other columns now hold.
            migrationBuilder.Sql(@"DELETE FROM core.vat_rates WHERE ""Code"" = '0tf';");
        }
    }
}
