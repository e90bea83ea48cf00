namespace PrileNix.Finance.Contracts;

/// <summary>A tourist cash payment to deposit (money goes INTO the register).</summary>
public sealed record DepositRequest(
    Guid PointOfSaleId,
    Guid CustomerId,
    decimal Amount,
    Guid SourceId,
    string? SourceNumber,
    string? Description = null);

/// <summary>The result of a deposit: the payable and the id and number of the cash operation.</summary>
public sealed record DepositPosting(Guid PayableId, Guid OperationId, string OperationNumber);

/// <summary>The result of a cash posting: the id and number of the created operation.</summary>
public sealed record CashPosting(Guid OperationId, string Number);
