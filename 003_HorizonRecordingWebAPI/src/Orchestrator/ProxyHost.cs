using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace Orchestrator;

public sealed class ProxyHost : IManagedServer
{
    private readonly Func<WebApplication> _factory;
    private readonly ILogger<ProxyHost> _log;

    private WebApplication? _app;
    /// <summary>
    /// Continuations run asynchronously so awaiters of ReadyTask or the exit task never run inline
    /// inside lifetime callbacks or the run loop.
    /// </summary>
    private TaskCompletionSource _readyTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource<int> _exitTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CancellationTokenSource _stopCts = new();

    public ProxyHost(ServerConfig config, Func<WebApplication> factory, ILogger<ProxyHost> log)
    {
        Config = config;
        Metadata = new ServerMetadata { Name = config.Name };
        _factory = factory;
        _log = log;
    }

    public ServerConfig Config { get; }
    public ServerMetadata Metadata { get; }
    public Task ReadyTask => _readyTcs.Task;

    public async Task StartAsync(CancellationToken ct = default)
    {
        _log.LogInformation("[{Name}] StartAsync: building fresh WebApplication instance.", Config.Name);

        // Clean up any previous instance before building a new one. Its token is cancelled first,
        // so a run loop still running sees the stop as planned and reports no exit.
        await _stopCts.CancelAsync();
        await DisposeAppAsync(ct);

        // A fresh token per start keeps an earlier StopAsync from marking the new run as
        // intentionally stopped.
        _stopCts.Dispose();
        _stopCts = new CancellationTokenSource();

        // New completion sources per start, because a completed source from the previous run
        // cannot be reset; callers must read ReadyTask and AwaitExitAsync after StartAsync.
        _readyTcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _exitTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);

        Metadata.State = ServerState.Starting;

        try
        {
            _app = _factory();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "[{Name}] Factory failed while building WebApplication.", Config.Name);
            // No run loop is started on factory failure, so the exit task of this start never
            // completes; only ReadyTask faults.
            Metadata.State = ServerState.Failed;
            Metadata.RecordException(ex);
            _readyTcs.TrySetException(ex);
            return;
        }

        // Wire readiness before we begin accepting traffic.
        _app.Lifetime.ApplicationStarted.Register(() =>
        {
            _log.LogInformation("[{Name}] Kestrel ApplicationStarted — proxy is listening.", Config.Name);
            _readyTcs.TrySetResult();
        });

        _app.Lifetime.ApplicationStopped.Register(() =>
        {
            // If ApplicationStarted already fired, the stop is left to the run loop to classify.
            if (!_readyTcs.Task.IsCompleted)
            {
                // Stopped before it ever became ready — treat as startup failure.
                _log.LogWarning("[{Name}] ApplicationStopped before ApplicationStarted — treating startup as failed.", Config.Name);
                _readyTcs.TrySetException(
                    new InvalidOperationException($"[{Config.Name}] Application stopped before becoming ready."));
            }
        });

        // Snapshot the current CTS, its token and exit source so the Task.Run closure reports to
        // its own run even if they are replaced (and the CTS disposed) by a subsequent StartAsync().
        var stopCtsSnapshot = _stopCts;
        var stopToken = _stopCts.Token;
        var exitTcs = _exitTcs;

        // Fire and forget: the exit task, not this Task, carries the outcome. A ct already
        // cancelled here prevents the body from running at all.
        _ = Task.Run(async () =>
        {
            try
            {
                // RunAsync blocks until the app is shut down (or crashes).
                await _app.RunAsync();

                // RunAsync returned normally. If we were not asked to stop, the app exited on its own.
                if (!stopCtsSnapshot.IsCancellationRequested)
                {
                    _log.LogWarning("[{Name}] WebApplication exited cleanly without StopAsync (exit code 0). Signalling orchestrator.", Config.Name);
                    // Exit code 0 means an unplanned clean exit, which the supervisor sees as a
                    // completed result rather than a cancellation.
                    exitTcs.TrySetResult(0);
                }
                else
                {
                    _log.LogDebug("[{Name}] WebApplication RunAsync completed after intentional StopAsync.", Config.Name);
                    // A cancelled exit task is how a planned stop is told apart from any
                    // unexpected exit.
                    exitTcs.TrySetCanceled(stopToken);
                }
            }
            catch (OperationCanceledException) when (stopCtsSnapshot.IsCancellationRequested)
            {
                // Thrown by RunAsync when the host was shut down via StopAsync.
                _log.LogDebug("[{Name}] WebApplication cancelled during intentional stop.", Config.Name);
                exitTcs.TrySetCanceled(stopToken);
            }
            catch (Exception ex) when (!stopCtsSnapshot.IsCancellationRequested)
            {
                // Unexpected exception — app crashed.
                _log.LogError(ex, "[{Name}] WebApplication threw an unhandled exception. Signalling orchestrator (exit code 1).", Config.Name);
                // A crash is reported as exit code 1 and also recorded in the exception history.
                Metadata.RecordException(ex, exitCode: 1);
                exitTcs.TrySetResult(1);
            }
            catch (Exception ex)
            {
                // Exception arrived during an intentional stop — swallow it for restart-policy purposes.
                _log.LogDebug(ex, "[{Name}] Exception during intentional stop (ignored for restart policy).", Config.Name);
                exitTcs.TrySetCanceled(stopToken);
            }
        }, ct);

        // Running is set as soon as the loop is queued, before the app is listening; readiness
        // comes only from ReadyTask.
        Metadata.State = ServerState.Running;
        Metadata.StartedAt = DateTimeOffset.UtcNow;
        _log.LogDebug("[{Name}] StartAsync returned; waiting for ApplicationStarted via ReadyTask.", Config.Name);
    }

    public Task<int> AwaitExitAsync() => _exitTcs.Task;

    public async Task StopAsync(CancellationToken ct = default)
    {
        _log.LogInformation("[{Name}] StopAsync — intentional stop; cancelling monitor and halting WebApplication.", Config.Name);
        // Cancel before stopping the app so the run loop sees the stop as planned when RunAsync
        // returns or throws.
        await _stopCts.CancelAsync();
        await DisposeAppAsync(ct);
        Metadata.State = ServerState.Stopped;
        Metadata.StoppedAt = DateTimeOffset.UtcNow;
        _log.LogInformation("[{Name}] WebApplication stopped. State={State} StoppedAt={StoppedAt}.", Config.Name, Metadata.State, Metadata.StoppedAt);
    }

    private async Task DisposeAppAsync(CancellationToken ct = default)
    {
        if (_app is null) return;

        // Clearing the field first means a second call finds nothing to dispose.
        var app = _app;
        _app = null;

        // Stop and dispose failures are logged and swallowed so a broken instance never blocks a
        // stop or the next start.
        try { await app.StopAsync(ct); }
        catch (Exception ex) { _log.LogWarning(ex, "[{Name}] Error while stopping WebApplication.", Config.Name); }

        try { await app.DisposeAsync(); _log.LogDebug("[{Name}] WebApplication disposed.", Config.Name); }
        catch (Exception ex) { _log.LogWarning(ex, "[{Name}] Error while disposing WebApplication.", Config.Name); }
    }
}
