/*
 * Carries a requested new task status with an optional comment.
 */
namespace PrileNix.Tasks.Contracts;

public sealed class TaskStatusRequest
{
    public WorkTaskStatus Status { get; set; }
    public string? Comment { get; set; }
}
