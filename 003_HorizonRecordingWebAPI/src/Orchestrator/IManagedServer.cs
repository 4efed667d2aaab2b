namespace Orchestrator;

/// <summary>
/// Tracks a single server managed by the orchestrator.
/// </summary>
public interface IManagedServer
{
    /// <summary>Static configuration.</summary>
    ServerConfig Config { get; }

    /// <summary>Runtime metadata.</summary>
    ServerMetadata Metadata { get; }

    /// <summary>
    /// Awaitable that completes when the server is ready.
    /// </summary>
    Task ReadyTask { get; }

    Task StartAsync(CancellationToken ct = default);
    /// <summary>
    /// Completes with the exit code of the managed server.
    /// </summary>
    Task<int> AwaitExitAsync();
    Task StopAsync(CancellationToken ct = default);
}

/// <summary>
/// Lifecycle states of a managed server; Restarting lies apart from Starting.
/// </summary>
public enum ServerState
{
    NotStarted,
    Starting,
    Running,
    Restarting,
    Failed,
    Stopped
}
