/*
 * Read-only record carrying an internal stock document's reason, cost center, employee, order and
 * protocol details, its photos and value.
 */
namespace PrileNix.Inventory.Contracts;

public sealed record InternalDocumentDetailsDto(
    string? ReasonCode,
    string? ReasonName,
    Guid? CostCenterId,
    string? CostCenterName,
    Guid? EmployeeId,
    string? EmployeeName,
    Guid? OrderId,
    string? OrderNumber,
    string? ProtocolDescription,
    string? ProtocolPersons,
    IReadOnlyList<MovementPhotoDto> Photos,
    decimal Value);
