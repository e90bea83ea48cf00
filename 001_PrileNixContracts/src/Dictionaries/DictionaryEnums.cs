namespace PrileNix.Contracts.Dictionaries;

public enum PaymentKind { Cash, Card, Transfer, Cheque, Other, InCash = Cash, NonCash = Card, PaymentOrder = Transfer }

public enum ExchangeRateSource { Manual, Nbp }
