using Microsoft.EntityFrameworkCore.Design;

namespace PrileNix.Infrastructure.Installation;

/// <summary>Design-time factory of <see cref="SystemDbContext"/> for dotnet-ef.</summary>
public sealed class SystemDbContextDesignTimeFactory : IDesignTimeDbContextFactory<SystemDbContext>
{
    /// <summary>
    /// Only dotnet-ef uses this fixed connection string to build the model at design time; the
    /// running host gets its options elsewhere.
    /// </summary>
    public SystemDbContext CreateDbContext(string[] args) =>
        new(SystemDbContext.Options("Host=localhost;Database=design_time"));
}

/// <summary>One stored key of Data Protection (the XML of the key element).</summary>
public sealed class DataProtectionKeyRecord
{
    public int Id { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>
    /// Repository deduplication compares this value ordinally, so each key id is stored once.
    /// </summary>
    public string KeyId { get; set; } = "";

    public string Xml { get; set; } = "";
}
