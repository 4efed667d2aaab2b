/*
 * Builds and supervises two HTTPS reverse proxies, one on the agent port and one on the admin
 * port, each forwarding to the main Kestrel over loopback at InternalPort. ExecuteAsync waits
 * until the host has started, then wraps a factory for each proxy app in a ProxyHost and hands
 * both to ServerOrchestrator, which starts and monitors them. ExecuteAsync then idles until stop
 * is requested, and StopAsync stops whichever hosts exist. Each proxy app checks the request
 * against ProxyPathRegistry before forwarding and overwrites X-Proxy-Source, so
 * ProxyTargetActionFilter in the backend can repeat the perimeter check.
 */
using System.Security.Cryptography.X509Certificates;
using Horizon.Recording.WebAPI;
using Horizon.Recording.WebAPI.Runtime;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Web;
using Yarp.ReverseProxy.Configuration;

namespace Orchestrator;

/// <summary>
/// Hosted service that manages two YARP proxy hosts for multi-port routing (Agent + Admin).
/// Both hosts are handed to <see cref="ServerOrchestrator"/> for starting and monitoring.
/// <para />
/// <b>Cluster TLS identity:</b> the cluster destination points at <c>https://127.0.0.1:{InternalPort}</c>
/// and the proxy's HTTP client accepts only the backend certificate whose thumbprint matches
/// the server certificate.
/// </summary>
public sealed class ProxyService : BackgroundService
{
    /// <summary>
    /// Used as both the cluster id and the destination key. ConfigureHttpClient also compares
    /// against it, so the certificate pinning applies only while these names line up.
    /// </summary>
    private const string ClusterId = "main";
    private const string AgentRouteId = "agent-catchall";
    private const string FrontendRouteId = "frontend-catchall";
    /// <summary>
    /// Must equal the header name that ProxyTargetActionFilter reads; the value set here, "Agent"
    /// or "Frontend", is compared there with ProxyTarget.ToString().
    /// </summary>
    private const string ProxySourceHeader = "X-Proxy-Source";
    private readonly ILogger<ProxyService> _log;
    private readonly ILogger<ProxyHost> _proxyHostLog;
    private readonly ProxyPathRegistry _registry;
    private readonly ServerOrchestrator _orchestrator;
    private readonly IHostApplicationLifetime _appLifetime;
    /// <summary>
    /// These stay null until ExecuteAsync gets past the startup wait, so StopAsync must handle a
    /// stop that arrives before they are created.
    /// </summary>
    private ProxyHost? _agentProxyHost;
    private ProxyHost? _frontendProxyHost;

    public ProxyService(ILogger<ProxyService> log, ILogger<ProxyHost> proxyHostLog, ProxyPathRegistry registry, ServerOrchestrator orchestrator, IHostApplicationLifetime appLifetime)
    {
        _log = log;
        _proxyHostLog = proxyHostLog;
        _registry = registry;
        _orchestrator = orchestrator;
        _appLifetime = appLifetime;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This wait also ends when stop is requested, which is why cancellation is checked again
        // before building anything.
        await WaitForApplicationStartedAsync(stoppingToken);
        if (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        var cfg = ServiceConfiguration.GetConfig();
        // One certificate serves as the listener certificate and as the pin for the backend, so
        // the main Kestrel must present a certificate with this same thumbprint.
        var cert = Program.ValidateCertificatePath();

        _log.LogInformation(
            "Multi-port mode active — ProxyService starting. Traffic path: Agent clients → :{AgentPort} (HTTPS) and Admin clients → :{AdminPort} (HTTPS) forward to main Kestrel at https://127.0.0.1:{MainPort}. ProxyPathRegistry routes={RouteCount}.",
            cfg.AgentPort, cfg.AdminPort, cfg.InternalPort, _registry.Count);
        _log.LogDebug(
            "ProxyService port map: AgentPort={AgentPort}, AdminPort={AdminPort}, InternalPort={InternalPort}, BackendUrl=https://127.0.0.1:{BackendPort}.",
            cfg.AgentPort, cfg.AdminPort, cfg.InternalPort, cfg.InternalPort);

        var backendUrl = $"https://127.0.0.1:{cfg.InternalPort}";
        var cluster = new ClusterConfig
        {
            ClusterId = ClusterId,
            Destinations = new Dictionary<string, DestinationConfig>
            {
                [ClusterId] = new DestinationConfig { Address = backendUrl }
            }
        };

        // The two configs are separate objects with equal values; the log below reports only the
        // agent's values.
        var agentConfig = new ServerConfig
        {
            Name = "Agent Proxy",
            AutoRestart = true,
            MaxRestarts = 5,
            RestartBaseDelayMs = 1000,
            RestartMaxDelayMs = 30000,
            RestartJitterMs = 200,
        };
        var frontendConfig = new ServerConfig
        {
            Name = "Frontend Proxy",
            AutoRestart = true,
            MaxRestarts = 5,
            RestartBaseDelayMs = 1000,
            RestartMaxDelayMs = 30000,
            RestartJitterMs = 200,
        };

        _log.LogInformation(
            "Creating ProxyHost instances. RestartPolicy MaxRestarts={MaxRestarts}, BaseDelayMs={BaseMs}, MaxDelayMs={MaxMs}.",
            agentConfig.MaxRestarts,
            agentConfig.RestartBaseDelayMs,
            agentConfig.RestartMaxDelayMs);

        // Each app is passed as a factory, so ProxyHost decides when to build it. The agent
        // listener passes allowUntaggedPaths false, so it refuses paths the registry does not
        // know.
        _agentProxyHost = new ProxyHost(agentConfig, () => BuildProxyApp(cfg.AgentPort, AgentRouteId, "Agent", allowUntaggedPaths: false, cert, cluster), _proxyHostLog);
        _frontendProxyHost = new ProxyHost(frontendConfig, () => BuildProxyApp(cfg.AdminPort, FrontendRouteId, "Frontend", allowUntaggedPaths: true, cert, cluster), _proxyHostLog);

        // The hosts are awaited in turn, so the frontend host is handed over only after the agent
        // call completes.
        await _orchestrator.StartMonitoringAsync(_agentProxyHost, stoppingToken);
        await _orchestrator.StartMonitoringAsync(_frontendProxyHost, stoppingToken);

        _log.LogInformation(
            "Both proxy hosts are up and monitored. Agent=:{AgentPort} Admin=:{AdminPort} Backend={BackendUrl}.",
            cfg.AgentPort, cfg.AdminPort, backendUrl);

        // SuppressThrowing makes the delay complete quietly when stoppingToken is cancelled, so
        // the closing log still runs instead of an OperationCanceledException.
        await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        _log.LogInformation("ProxyService ExecuteAsync ending (host stop requested).");
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _log.LogInformation("ProxyService StopAsync — stopping agent and frontend proxy apps.");
        // Both stops run at once. A failure in either is logged as a warning rather than thrown,
        // so base.StopAsync always runs afterwards.
        var tasks = new List<Task>();
        if (_agentProxyHost != null)
        {
            tasks.Add(_agentProxyHost.StopAsync(cancellationToken));
        }

        if (_frontendProxyHost != null)
        {
            tasks.Add(_frontendProxyHost.StopAsync(cancellationToken));
        }

        if (tasks.Count > 0)
        {
            try
            {
                await Task.WhenAll(tasks);
                _log.LogInformation("ProxyService: all proxy hosts stopped.");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "ProxyService: one or more proxy hosts failed during StopAsync.");
            }
        }
        else
        {
            _log.LogDebug("ProxyService StopAsync: no proxy hosts were started.");
        }

        // BackgroundService.StopAsync cancels stoppingToken, which ends the infinite delay in
        // ExecuteAsync.
        await base.StopAsync(cancellationToken);
    }

    private Task WaitForApplicationStartedAsync(CancellationToken stoppingToken)
    {
        // ApplicationStarted is a token that is cancelled once the host has started, so an
        // already-cancelled token means startup has finished.
        if (_appLifetime.ApplicationStarted.IsCancellationRequested || stoppingToken.IsCancellationRequested)
        {
            return Task.CompletedTask;
        }

        // RunContinuationsAsynchronously keeps the continuation off the thread that fires either
        // token callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var startedRegistration = _appLifetime.ApplicationStarted.Register(() => tcs.TrySetResult());
        // Both callbacks may fire, so TrySetResult is used and only the first call has any effect.
        var stoppingRegistration = stoppingToken.Register(() => tcs.TrySetResult());

        // Both registrations are disposed whichever one fired, and the returned task completes
        // only after that cleanup.
        return tcs.Task.ContinueWith(_ =>
        {
            startedRegistration.Dispose();
            stoppingRegistration.Dispose();
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// Builds a minimal YARP reverse-proxy <see cref="WebApplication"/> for one external perimeter
    /// listener (agent or frontend/admin). Each request first passes a <see cref="ProxyTarget"/>
    /// membership check against <see cref="ProxyPathRegistry"/>: entries marked Both are always
    /// forwarded, entries marked for this listener are forwarded, and unmarked non-API paths are
    /// forwarded only when <paramref name="allowUntaggedPaths"/> is true. Everything else gets HTTP 403.
    /// Allowed requests are forwarded by a YARP catch-all route to the backend cluster.
    /// </summary>
    private WebApplication BuildProxyApp(
        int listenPort,
        string routeId,
        string proxySourceValue,
        bool allowUntaggedPaths,
        X509Certificate2 cert,
        ClusterConfig cluster)
    {
        // Each proxy is its own WebApplication with its own Kestrel and service container,
        // separate from the main backend host.
        var builder = WebApplication.CreateBuilder();

        builder.Logging.ClearProviders();
        builder.Host.UseNLog();

        builder.WebHost.UseKestrel(options =>
        {
            Program.ConfigureKestrelLimits(options);
            // Listens on all interfaces, unlike the backend destination, which is loopback only.
            options.Listen(System.Net.IPAddress.Any, listenPort, listenOptions =>
            {
                listenOptions.UseHttps(cert);
            });
        });

        // The catch-all route sends every path to the single cluster. The Set transform replaces
        // any X-Proxy-Source value the client sent with this listener's name.
        var route = new RouteConfig
        {
            RouteId = routeId,
            ClusterId = ClusterId,
            Match = new RouteMatch { Path = "{**catch-all}" },
            Transforms =
            [
                new Dictionary<string, string> { ["RequestHeader"] = ProxySourceHeader, ["Set"] = proxySourceValue },
            ],
        };

        // The SHA-1 thumbprint as hex; the callback compares it case-insensitively, and a missing
        // certificate fails validation.
        var expectedThumbprint = cert.GetCertHashString();
        builder.Services
            .AddReverseProxy()
            .LoadFromMemory([route], [cluster])
            .ConfigureHttpClient((context, handler) =>
            {
                // Trust only the backend's own certificate, matched by thumbprint.
                if (context.ClusterId == ClusterId)
                {
                    handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                        certificate is not null &&
                        string.Equals(certificate.GetCertHashString(), expectedThumbprint,
                            StringComparison.OrdinalIgnoreCase);
                }
            });

        var app = builder.Build();
        // Any source name other than "Agent" maps to Frontend.
        var expectedTarget = string.Equals(proxySourceValue, "Agent", StringComparison.OrdinalIgnoreCase)
            ? ProxyTarget.Agent
            : ProxyTarget.Frontend;
        // Registered before MapReverseProxy, so a rejected request never reaches YARP.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            // Examples: on the admin listener an unregistered /ui/api/x yields null, normalizes to
            // "api/x", counts as an API path and is refused. On the agent listener an unregistered
            // /index.html is refused because untagged paths are not allowed there. A Frontend
            // entry on the agent listener is refused.
            var target = _registry.Lookup(path, context.Request.Method);

            // Both: always forwardable. Unmarked: allow only non-API paths on a listener that allows untagged paths.
            // Marked Agent/Frontend: must match this listener's perimeter expectation.
            var allowed =
                target is ProxyTarget.Both ||
                (target is null && allowUntaggedPaths && !ProxyPathRegistry.IsApiRequestPath(path)) ||
                target == expectedTarget;

            if (!allowed)
            {
                _log.LogWarning(
                    "Proxy '{ProxySource}' rejected {Method} {Path} with 403 (registry={RegistryTarget}, expected={ExpectedTarget}, allowUntagged={AllowUntagged}). Agent-only APIs must use the agent port; frontend-only APIs must use the admin port.",
                    proxySourceValue, context.Request.Method, context.Request.Path, target?.ToString() ?? "<none>", expectedTarget, allowUntaggedPaths);
                // Returns without calling next, so the 403 goes out with an empty body.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                return;
            }

            await next(context);
        });
        app.MapReverseProxy();

        _log.LogDebug(
            "Built proxy app '{ProxySource}' on :{ListenPort} (expectedTarget={Expected}, allowUntagged={AllowUntagged}, routeId={RouteId}).",
            proxySourceValue, listenPort, expectedTarget, allowUntaggedPaths, routeId);

        return app;
    }
}
