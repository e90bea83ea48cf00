using PrileNix.Contracts.Licensing;

namespace PrileNix.Licensing;

/// <summary>
/// Computation of the license policy dimensions by date — D18, and the difference between
/// license models (D42).
/// </summary>
public static class LicenseTerms
{
    /// <summary>The operating mode from the license and the date. No license at all is
    /// <see cref="LicenseState.Unlicensed"/>.</summary>
    public static LicenseState StateOf(LicenseData? license, DateOnly today)
    {
        if (license is null) return LicenseState.Unlicensed;
        // A lifetime license never expires; a missing expiry on a renewable one reads the
        // same way, rather than locking the instance out of the work it is for.
        DateOnly expiry = license.ExpiresOn ?? DateOnly.MaxValue;
        // The expiry day itself is still Active. With expiry E and GraceDays 7, days E+1 to E+7
        // are Grace and E+8 is Expired.
        if (license.Model == LicenseModel.Lifetime || today <= expiry) return LicenseState.Active;
        // Negative grace counts as zero. With no expiry, today <= MaxValue always holds, so
        // AddDays never runs on MaxValue, where it would overflow.
        return today <= expiry.AddDays(Math.Max(0, license.GraceDays))
            ? LicenseState.Grace
            : LicenseState.ReadOnly;
    }

    /// <summary>
    /// First day of read-only (H23): a grace day is for renewal, not a second month of syvario
    /// work on an expired lease — from this date the new work is blocked.
    /// Null when the license is not a lease with an expiry.
    /// </summary>
    public static DateOnly? ReadOnlyFrom(LicenseData? license)
        => license is { Model: LicenseModel.Timed, ExpiresOn: { } expiry }
           ? expiry.AddDays(Math.Max(0, license.GraceDays) + 1)
           : null;

    /// <summary>Whole days left to expiry; negative ones — past it. Null when there is no expiry.</summary>
    public static int? DaysLeft(LicenseData? license, DateOnly today)
        => license?.ExpiresOn is { } expiry ? expiry.DayNumber - today.DayNumber : null;
}
