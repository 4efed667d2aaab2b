/*
 * ServerOrchestrator — auto-restart handler with backoff and budget reset.
 *
 * Restart sequence on unexpected exit:
 *   1. Record the crash (RestartRecord).
 *   2. Compute backoff: min(RestartBaseDelayMs × 2^(attempt − 1), RestartMaxDelayMs) + jitter.
 *   3. Wait for the backoff, then call StartAsync() + ReadyTask again.
 *   4. Backoff budget: if the child ran for ≥ RestartBudgetResetMs before exiting,
 *      the restart counter resets to 0.
 *
 * Exhausted budget: the server is marked Failed —
 * other servers continue running unaffected.
 * Host shutdown: backoff is cancelled via the shared CancellationToken.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Orchestrator;

/// <summary>
/// Starts a managed server, waits for it to report ready, then watches for its exit in a background
/// task and, on an unexpected exit, relaunches it after a capped exponential delay plus random
/// jitter. Control runs StartMonitoringAsync, then MonitorServerAsync, then OnServerExitedAsync,
/// and after a successful relaunch a fresh MonitorServerAsync task, so each restart chains a new
/// task instead of looping on one stack. The only shared state is server.Metadata (State,
/// RestartCount, StartedAt and the exit, restart and exception records), which these methods read
/// and change in that order. The caller's token is passed down the whole chain.
/// </summary>
public sealed class ServerOrchestrator {
    private readonly ILogger<ServerOrchestrator> _log;

    public ServerOrchestrator( ILogger<ServerOrchestrator> log ) {
        _log = log;
    }

    // ─────────────────────────────────────────────
    // Public API
    // ─────────────────────────────────────────────

    /// <summary>
    /// Starts the server and registers monitoring. Returns only after ReadyTask completes.
    /// Throws if the initial startup or readiness check fails.
    /// </summary>
    public async Task StartMonitoringAsync( IManagedServer server, CancellationToken ct = default ) {
        _log.LogInformation(
            "Starting '{ServerName}' (AutoRestart={AutoRestart}, MaxRestarts={MaxRestarts}, " +
            "BackoffBaseMs={BaseMs}, BackoffMaxMs={MaxMs}, BudgetResetMs={BudgetResetMs}).",
            server.Config.Name,
            server.Config.AutoRestart,
            server.Config.MaxRestarts,
            server.Config.RestartBaseDelayMs,
            server.Config.RestartMaxDelayMs,
            server.Config.RestartBudgetResetMs );

        try {
            await server.StartAsync( ct );
            await server.ReadyTask;
        }
        catch( Exception ex ) {
            _log.LogError( ex, "Failed to start or become ready: '{ServerName}'. Monitoring will not begin.", server.Config.Name );
            // The state and exception are recorded before rethrowing, so the caller gets the
            // exception and Metadata shows Failed as well; because this path throws, no exit
            // monitor is started.
            server.Metadata.State = ServerState.Failed;
            server.Metadata.RecordException( ex );
            throw;
        }

        // Fire-and-forget exit monitor.
        _ = MonitorServerAsync( server, ct );

        _log.LogInformation(
            "Now monitoring '{ServerName}'. State={State} StartedAt={StartedAt}.",
            server.Config.Name,
            server.Metadata.State,
            server.Metadata.StartedAt );
    }

    // ─────────────────────────────────────────────
    // Monitor loop
    // ─────────────────────────────────────────────

    private async Task MonitorServerAsync( IManagedServer server, CancellationToken ct ) {
        _log.LogDebug( "Monitor loop entered for '{ServerName}'.", server.Config.Name );

        // Both catch blocks return, so the code below this try runs only with an exit code from
        // AwaitExitAsync.
        int exitCode;
        try {
            // Only cancellation counts as an intentional stop; any other exception from
            // AwaitExitAsync leaves the server's state unknown, so it is marked Failed below.
            exitCode = await server.AwaitExitAsync();
        }
        catch( OperationCanceledException ) {
            // Graceful StopAsync was called before the process exited — normal shutdown.
            _log.LogInformation(
                "Monitor for '{ServerName}' ending — intentional stop (StopAsync). State={State}.",
                server.Config.Name, server.Metadata.State );
            // The return leaves Metadata.State untouched and starts no restart.
            return;
        }
        catch( Exception ex ) {
            _log.LogError( ex, "Waiting for the exit of '{ServerName}' failed. Marking as Failed.", server.Config.Name );
            // No restart is tried here, because no exit code was obtained.
            server.Metadata.State = ServerState.Failed;
            server.Metadata.RecordException( ex );
            return;
        }

        // Uptime is measured from StartedAt to the moment the exit is seen; for example, StartedAt
        // 90 seconds ago gives 90000. With no StartedAt it is 0, and the reset block below is
        // skipped anyway.
        var uptimeMs = server.Metadata.StartedAt.HasValue
            ? ( DateTimeOffset.UtcNow - server.Metadata.StartedAt.Value ).TotalMilliseconds
            : 0.0;

        _log.LogWarning(
            "'{ServerName}' signalled unexpected exit. ExitCode={ExitCode} UptimeMs={UptimeMs:0} RestartsUsed={RestartCount}/{MaxRestarts}.",
            server.Config.Name, exitCode, uptimeMs, server.Metadata.RestartCount, server.Config.MaxRestarts );

        // Backoff budget reset: if this server ran long enough, it is not crash-looping.
        // The accumulated restart count resets to 0 so a subsequent crash starts fresh.
        if( server.Config.AutoRestart
            && server.Config.RestartBudgetResetMs > 0
            && server.Metadata.RestartCount > 0 ) {

            // The outer condition skips the reset when the threshold is zero or negative, or when
            // the count is already 0. For example, with threshold 60000, uptime 90000 and
            // RestartCount 3, the count becomes 0 and the next restart is treated as attempt 1.
            if( server.Metadata.StartedAt.HasValue ) {
                if( uptimeMs >= server.Config.RestartBudgetResetMs ) {
                    _log.LogInformation(
                        "'{ServerName}' ran for {UptimeMs:0} ms (≥ {BudgetResetMs} ms) — restart budget reset ({RestartCount} → 0).",
                        server.Config.Name, uptimeMs, server.Config.RestartBudgetResetMs, server.Metadata.RestartCount );
                    server.Metadata.RestartCount = 0;
                } else {
                    _log.LogDebug(
                        "'{ServerName}' uptime {UptimeMs:0} ms is below budget-reset threshold {BudgetResetMs} ms — keeping RestartCount={RestartCount}.",
                        server.Config.Name, uptimeMs, server.Config.RestartBudgetResetMs, server.Metadata.RestartCount );
                }
            }
        }

        // This runs after the reset, so the budget check in OnServerExitedAsync sees the reset
        // count.
        await OnServerExitedAsync( server, exitCode, ct );
    }

    // ─────────────────────────────────────────────
    // Exit handling and restart logic
    // ─────────────────────────────────────────────

    private async Task OnServerExitedAsync( IManagedServer server, int exitCode, CancellationToken ct ) {
        // The exit is recorded before any branch, so it is kept even when the server is then
        // marked Failed.
        server.Metadata.RecordUnexpectedExit( exitCode );
        server.Metadata.LastExitCode = exitCode;

        if( !server.Config.AutoRestart ) {
            _log.LogError(
                "'{ServerName}' crashed and AutoRestart is disabled. Marking as Failed (other servers unaffected). ExitCode={ExitCode}.",
                server.Config.Name, exitCode );
            server.Metadata.State = ServerState.Failed;
            return;
        }

        // With MaxRestarts 3, counts 0, 1 and 2 pass and give attempts 1 to 3, and the exit after
        // the third restart is marked Failed. With MaxRestarts 0, no restart happens.
        if( server.Metadata.RestartCount >= server.Config.MaxRestarts ) {
            _log.LogError(
                "'{ServerName}' restart budget exhausted ({RestartCount}/{MaxRestarts}). Marking as Failed (other servers unaffected). ExitCode={ExitCode}.",
                server.Config.Name, server.Metadata.RestartCount, server.Config.MaxRestarts, exitCode );
            server.Metadata.State = ServerState.Failed;
            return;
        }

        // The count goes up before the delay is computed, so the first restart uses attempt 1,
        // exponent 0, and waits the base delay.
        server.Metadata.RestartCount++;
        server.Metadata.LastRestartAt = DateTimeOffset.UtcNow;
        server.Metadata.State = ServerState.Restarting;

        var backoffMs = ComputeBackoffDelay( server.Config, server.Metadata.RestartCount );

        // The record is stored before the wait; RelaunchedAt is later set on this same object, and
        // only if the relaunch becomes ready.
        var record = new RestartRecord {
            Attempt = server.Metadata.RestartCount,
            TriggerExitCode = exitCode,
            TriggerReason = $"Server exited with code {exitCode}.",
            BackoffDelayMs = backoffMs,
        };
        server.Metadata.RecordRestart( record );

        _log.LogWarning(
            "Scheduling restart for '{ServerName}' — attempt {Attempt}/{MaxRestarts}, backoff {BackoffMs} ms, ExitCode={ExitCode}.",
            server.Config.Name, server.Metadata.RestartCount, server.Config.MaxRestarts, backoffMs, exitCode );

        try {
            // Only this wait uses the caller's token; if the token is cancelled, the method
            // returns before any relaunch and State stays Restarting.
            await Task.Delay( backoffMs, ct );
        }
        catch( OperationCanceledException ) {
            _log.LogInformation(
                "Restart backoff for '{ServerName}' cancelled — host shutdown in progress. Attempt={Attempt}/{MaxRestarts}.",
                server.Config.Name, server.Metadata.RestartCount, server.Config.MaxRestarts );
            return;
        }

        try {
            _log.LogInformation(
                "Restarting '{ServerName}' now (attempt {Attempt}/{MaxRestarts})…",
                server.Config.Name, server.Metadata.RestartCount, server.Config.MaxRestarts );

            // CancellationToken.None means that once the wait is over, the relaunch is not
            // cancelled by the token.
            await server.StartAsync( CancellationToken.None );
            await server.ReadyTask;

            record.RelaunchedAt = DateTimeOffset.UtcNow;

            // A new monitor is chained only after readiness succeeds, and it receives the caller's
            // token so later backoff waits still respond to cancellation.
            _ = MonitorServerAsync( server, ct );

            _log.LogInformation(
                "'{ServerName}' restarted successfully. Attempt={Attempt}/{MaxRestarts} State={State} RelaunchedAt={RelaunchedAt}.",
                server.Config.Name, server.Metadata.RestartCount, server.Config.MaxRestarts,
                server.Metadata.State, record.RelaunchedAt );
        }
        catch( Exception ex ) {
            _log.LogError(
                ex,
                "'{ServerName}' failed to restart on attempt {Attempt}/{MaxRestarts}. Marking as Failed (other servers unaffected).",
                server.Config.Name, server.Metadata.RestartCount, server.Config.MaxRestarts );
            server.Metadata.State = ServerState.Failed;
            // The exit code that triggered this restart is stored with the exception, so the
            // failure can be traced to that exit.
            server.Metadata.RecordException( ex, exitCode );
        }
    }

    // ─────────────────────────────────────────────
    // Backoff computation
    // ─────────────────────────────────────────────

    private static int ComputeBackoffDelay( ServerConfig config, int attempt ) {
        // Math.Pow returns a double and the cast comes after Math.Min, so a very large exponent is
        // capped before the conversion. For example, base 1000 and attempt 4 give 8000; with a
        // maximum of 5000, the result is 5000.
        var raw = (int)Math.Min(
            config.RestartBaseDelayMs * Math.Pow( 2, attempt - 1 ),
            config.RestartMaxDelayMs );

        // Random.Next has an exclusive upper bound, so the +1 makes jitter range from 0 to
        // RestartJitterMs inclusive. It is added after the cap, so with jitter 250 the delay above
        // falls between 5000 and 5250 and can exceed RestartMaxDelayMs.
        return raw + Random.Shared.Next( 0, config.RestartJitterMs + 1 );
    }
}
