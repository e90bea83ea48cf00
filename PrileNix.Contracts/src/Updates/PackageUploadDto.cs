namespace PrileNix.Contracts.Updates;

/// <summary>Received bytes of an in-progress package upload.</summary>
public sealed record PackageUploadDto(long Received);
