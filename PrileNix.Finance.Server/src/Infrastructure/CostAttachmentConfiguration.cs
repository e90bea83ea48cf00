using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using PrileNix.Finance.Server.Domain;

namespace PrileNix.Finance.Server.Infrastructure;

/// <summary>Maps <see cref="CostAttachment"/>; the FK to the owning document is one-to-one and cascades.</summary>
internal sealed class CostAttachmentConfiguration : IEntityTypeConfiguration<CostAttachment>
{
    /// <summary>Configures the entity model.</summary>
    public void Configure(EntityTypeBuilder<CostAttachment> builder)
    {
        builder.ToTable("cost_attachments");
        // This unique index makes the link one-to-one in the database, so a document holds at most
        // one attachment even though the mapping says WithMany.
        builder.HasIndex(a => a.DocumentId).IsUnique();
        // Deleting a cost document also deletes its attachment row.
        _ = builder.HasOne<CostDocument>()
            .WithMany()
            .HasForeignKey(a => a.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        builder.Property(a => a.FileName).HasMaxLength(200);
        builder.Property(a => a.ContentType).HasMaxLength(64);
    }
}
