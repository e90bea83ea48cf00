using System;

namespace PrileNix.Contracts.Licensing;

/// <summary>L-11 bakim duyurusu. <paramref name="AnnouncedBy"/> SunucuTarafindan doldurulur.</summary>
public sealed record MaintenanceDto(
    DateTimeOffset From,
    DateTimeOffset Until,
    string?        Note,
    string         AnnouncedBy);

/// <summary>L-14: bakim duyurusu girdisi. Minutes From'dan itibaren ne kadar gecerli.</summary>
public sealed class AnnounceMaintenanceRequest
{
    public DateTimeOffset From { get; set; }
    /// <summary>
    /// Defaults to 30 when omitted; a From of 10:00 with 30 minutes covers until 10:30.
    /// </summary>
    public int Minutes { get; set; } = 30;
    public string? Note { get; set; }
}
