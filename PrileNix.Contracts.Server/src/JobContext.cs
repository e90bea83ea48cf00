using System.Globalization;
using System.Text;

namespace PrileNix.Contracts.Server;

/// <summary>Everything a job needs about the run it participates in.</summary>
public sealed class JobContext
{
    private const int MaxLogLength = 65_536;
    private readonly StringBuilder _log = new();
    /// <summary>
    /// Log and LogText share this lock because StringBuilder is not safe for concurrent use, and
    /// jobs may log from several threads.
    /// </summary>
    private readonly System.Threading.Lock _lock = new();

    public JobContext(Guid runId, string jobKey, bool isManual, int attempt,
        IReadOnlyDictionary<string, string> parameters)
    {
        RunId = runId;
        JobKey = jobKey;
        IsManual = isManual;
        Attempt = attempt;
        Parameters = parameters;
    }

    /// <summary>Id of the JobRun; correlates log lines across concurrent jobs.</summary>
    public Guid RunId { get; }

    public string JobKey { get; }

    /// <summary>Started by a human through report/run (true) or by the scheduler (false).</summary>
    public bool IsManual { get; }

    /// <summary>1-based attempt number within the retry loop.</summary>
    public int Attempt { get; }

    /// <summary>Resolved parameter values (defaults applied) by key.</summary>
    public IReadOnlyDictionary<string, string> Parameters { get; }

    /// <summary>Appends a timestamped log line to the run output.</summary>
    public void Log(string message)
    {
        using (_lock.EnterScope())
        {
            // The cap is checked before appending, so one last line can push the buffer past the
            // limit. For example, at 65,530 characters a 100-character line still goes in, making
            // 65,630.
            if (_log.Length < MaxLogLength)
            {
                // The time is UTC with no date, so a run that crosses midnight shows times that
                // wrap back to 00:00.
                _log.Append(DateTimeOffset.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture))
                    .Append(' ').AppendLine(message);
            }
        }
    }

    /// <summary>Accumulated log text (capped).</summary>
    public string LogText
    {
        get
        {
            using (_lock.EnterScope())
            {
                // Anything beyond the cap is cut here and marked with "…". In the example above,
                // that means the first 65,536 characters plus "…".
                return _log.Length <= MaxLogLength ? _log.ToString() : _log.ToString(0, MaxLogLength) + "…";
            }
        }
    }
}
