namespace PrileNix.Finance.Contracts;

/// <summary>Marking a cost document in payables as paid out of a cash register.</summary>
public interface ICostPayments
{
    /// <summary>
    /// Registers paying a document out of a cash register — settling the payable and posting money out of the register.
    /// By default out of the selected register; with <paramref name="allRegisters"/> the amount may be taken from the registers in turn.
    /// Returns the settlement created and its number.
    /// </summary>
    Task<(Guid SettlementId, string Number)> PayAsync(Guid costDocumentId, Guid registerId, bool allRegisters, CancellationToken cancellationToken = default);
}
