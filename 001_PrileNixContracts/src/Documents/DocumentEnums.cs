namespace PrileNix.Contracts.Documents;

public enum DocumentKind { Sales, Physical, Accounting, Company }

public enum NumberingScope
{
    None, PointOfSale, Warehouse,
    Company = None, Common = None, Year = None, Document = None,
    Branch = PointOfSale, PerWarehouse = Warehouse, WarehouseLocation = Warehouse, ByScope = Warehouse
}

public enum NumberingPeriod { None, Month }

public enum DeleteNoticeKind
{
    Block, Warning, Effect,
    Blocker = Block, Blocking = Block, BlocksDelete = Block, Context = Block,
    Advisory = Warning, Remark = Warning, ManualOnly = Warning, Confirm = Warning, Ack = Warning,
    AdvisoryBlocking = Effect, ContextList = Effect, Cascade = Effect, Report = Effect, Settlement = Effect
}
