namespace PrileNix.Contracts.Licensing;

public enum LicenseModel { Lifetime, Lease, Subscription, Timed = Lease }

public enum LicenseKind { Paid, Free }

public enum LicenseState
{
    Unlicensed, Active, Grace, Expired,
    None = Unlicensed, Valid = Active, Expiring = Active, ReadOnly = Expired
}
