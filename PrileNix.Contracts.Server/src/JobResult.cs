namespace PrileNix.Contracts.Server;

/// <summary>The outcome of one job execution.</summary>
/// <param name="Outcome">Final status.</param>
/// <param name="Summary">One-line human summary (counters, anomalies).</param>
public sealed record JobResult(JobOutcome Outcome, string? Summary = null)
{
    /// <summary>
    /// Only success may omit the summary; the warning and failure factories require a non-null one.
    /// </summary>
    public static JobResult Success(string? summary = null) => new(JobOutcome.Succeeded, summary);
    public static JobResult Warning(string summary) => new(JobOutcome.Warning, summary);
    public static JobResult Failure(string summary) => new(JobOutcome.Failed, summary);
}
