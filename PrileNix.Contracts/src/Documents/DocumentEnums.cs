namespace PrileNix.Contracts.Documents;

public enum DocumentKind { Sales, Physical, Accounting, Company }

public enum NumberingScope { None, PointOfSale, Warehouse }

public enum NumberingPeriod { None, Month }

/// <summary>Blocking stops the delete; Advisory warns (with the permission that lets it pass, if any); AdvisoryBlocking is an effect the delete brings.</summary>
public enum DeleteNoticeKind { Blocking, Advisory, AdvisoryBlocking }
