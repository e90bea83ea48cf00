/*
 * Enumerations of licence model, licence kind and licence state.
 */
namespace PrileNix.Contracts.Licensing;

public enum LicenseModel { Lifetime, Timed, Subscription }

public enum LicenseKind { Paid, Free }

public enum LicenseState { Unlicensed, Active, Grace, ReadOnly }
