/*
 * Enumerations of payment kinds and of exchange-rate sources.
 */
namespace PrileNix.Contracts.Dictionaries;

public enum PaymentKind { Cash, Card, Transfer, Cheque, Other }

public enum ExchangeRateSource { Manual, Nbp }
