using Horizon.Recording.WebAPI.Runtime;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;

namespace Orchestrator;

/// <summary>
/// ActionFilter that enforces the [ProxyTarget] perimeter at the controller action level.
/// Reads X-Proxy-Source header (injected by YARP catch-all); if the attribute says
/// Agent but the header says Frontend (or vice versa), returns HTTP 403.
/// Complements ProxyPathRegistry's path filter in the proxy for defense-in-depth.
/// </summary>
public sealed class ProxyTargetActionFilter : IActionFilter
{
    private const string HeaderName = "X-Proxy-Source";
    private readonly ILogger<ProxyTargetActionFilter> _log;

    public ProxyTargetActionFilter(ILogger<ProxyTargetActionFilter> log)
    {
        _log = log;
    }

    public void OnActionExecuting(ActionExecutingContext context)
    {
        var request = context.HttpContext.Request;

        // Configuration is read on every request, so a change to MultiPortEnabled takes effect
        // without rebuilding the filter.
        var multiPortEnabled = ServiceConfiguration.GetConfig().MultiPortEnabled;

        // The last non-blank value is used when the header is repeated.
        var source = request.Headers.TryGetValue(HeaderName, out var sourceValues)
            ? sourceValues.LastOrDefault(v => !string.IsNullOrWhiteSpace(v))
            : null;

        if (string.IsNullOrEmpty(source))
        {
            // In multi-port mode a missing header means the request did not pass through either
            // proxy.
            if (!multiPortEnabled)
            {
                // With multi-port disabled no proxy sets the header, so requests without it are allowed.
                return;
            }

            _log.LogWarning(
                "ProxyTargetActionFilter rejected {Method} {Path} — missing X-Proxy-Source in multi-port mode (direct loopback access denied).",
                request.Method, request.Path);
            context.Result = new ForbiddenResult();
            return;
        }

        var action = context.ActionDescriptor.EndpointMetadata
            .OfType<ProxyTargetAttribute>()
            .LastOrDefault();

        // Unmarked actions are refused whenever the header is present, even though the admin proxy
        // forwards unmarked non-API paths.
        if (action is null)
        {
            _log.LogWarning(
                "ProxyTargetActionFilter rejected {Method} {Path} from X-Proxy-Source={Source} — no [ProxyTarget] attribute (fail-closed).",
                request.Method, request.Path, source);
            context.Result = new ForbiddenResult();
            return;
        }

        var required = action.Target;

        // Actions marked Both are allowed on either listener.
        if (required == ProxyTarget.Both)
        {
            return;
        }

        // The header value is compared with the enum name, so only "Agent" or "Frontend" (any
        // case) can match.
        var isMatch = source.Equals(required.ToString(), StringComparison.OrdinalIgnoreCase);

        if (!isMatch)
        {
            _log.LogWarning(
                "ProxyTargetActionFilter rejected {Method} {Path} from X-Proxy-Source={Source} (required={Required}). Agent APIs are not reachable on the admin port and frontend APIs are not reachable on the agent port. Returning 403.",
                request.Method, request.Path, source, required);
            context.Result = new ForbiddenResult();
        }
    }

    public void OnActionExecuted(ActionExecutedContext context) { }

    /// <summary>
    /// Sets only the 403 status, with no body.
    /// </summary>
    private sealed class ForbiddenResult : IActionResult
    {
        public Task ExecuteResultAsync(ActionContext context)
        {
            context.HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
    }
}
