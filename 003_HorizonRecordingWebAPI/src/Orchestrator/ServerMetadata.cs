/*
 * Keeps a server's observable status: lifecycle state, start and stop times, restart counters and
 * two histories of exception and restart records. Each Record method appends and then trims the
 * oldest entries, so neither list stays above fifty.
 */
namespace Orchestrator;

public sealed class ExceptionRecord
{
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
    public required string Message { get; init; }
    public int? ExitCode { get; init; }
}

public sealed class RestartRecord
{
    public DateTimeOffset TriggeredAt { get; init; } = DateTimeOffset.UtcNow;
    public int Attempt { get; init; }
    public int? TriggerExitCode { get; init; }
    public required string TriggerReason { get; init; }
    public DateTimeOffset? RelaunchedAt { get; set; }
    public int BackoffDelayMs { get; init; }
}

public sealed class ServerMetadata
{
    public const int MaxExceptionRecords = 50;
    public const int MaxRestartRecords = 50;

    public required string Name { get; init; }
    public DateTimeOffset? StartedAt { get; set; }
    public DateTimeOffset? StoppedAt { get; set; }

    /// <summary>
    /// Until StoppedAt is set this reads the live clock, so a server started 30 s ago shows 30 s
    /// and keeps growing; a server never started gives zero.
    /// </summary>
    public TimeSpan RunningDuration =>
        StartedAt is null
            ? TimeSpan.Zero
            : (StoppedAt ?? DateTimeOffset.UtcNow) - StartedAt.Value;

    public ServerState State { get; set; }

    public List<RestartRecord> RestartHistory { get; } = [];
    public List<ExceptionRecord> Exceptions { get; } = [];

    public int RestartCount { get; set; }
    public DateTimeOffset? LastRestartAt { get; set; }
    public int? LastExitCode { get; set; }

    public void RecordException(Exception ex, int? exitCode = null)
    {
        Exceptions.Add(new ExceptionRecord { Message = ex.Message, ExitCode = exitCode });
        Trim(Exceptions, MaxExceptionRecords);
    }

    /// <summary>
    /// Logs an exit that carried no exception, building the message from the exit code.
    /// </summary>
    public void RecordUnexpectedExit(int exitCode)
    {
        Exceptions.Add(new ExceptionRecord
        {
            Message = $"Server exited unexpectedly with code {exitCode}.",
            ExitCode = exitCode,
        });
        Trim(Exceptions, MaxExceptionRecords);
    }

    public void RecordRestart(RestartRecord record)
    {
        RestartHistory.Add(record);
        Trim(RestartHistory, MaxRestartRecords);
    }

    /// <summary>
    /// Removes from the front, where the oldest entries are: with max 50 and 51 items,
    /// RemoveRange(0, 1) drops the first and leaves the newest 50.
    /// </summary>
    private static void Trim<T>(List<T> list, int max)
    {
        if (list.Count > max)
            list.RemoveRange(0, list.Count - max);
    }
}
