/*
 * Mutable request that saves an internal stock document for one warehouse, with its reason,
 * assignments, protocol text and product lines.
 */
namespace PrileNix.Inventory.Contracts;

public sealed class SaveInternalDocumentRequest
{
    public Guid WarehouseId { get; set; }
    /// <summary>
    /// Type starts as InternalIssue when the caller omits it.
    /// </summary>
    public StockMovementType Type { get; set; } = StockMovementType.InternalIssue;
    public string? ReasonCode { get; set; }
    public Guid? CostCenterId { get; set; }
    public Guid? EmployeeId { get; set; }
    public string? OrderNumber { get; set; }
    public string? Note { get; set; }
    public string? ProtocolDescription { get; set; }
    public string? ProtocolPersons { get; set; }
    /// <summary>
    /// Post starts as true unless the caller sets it.
    /// </summary>
    public bool Post { get; set; } = true;
    public List<InternalDocumentLineRequest> Lines { get; set; } = [];
}
