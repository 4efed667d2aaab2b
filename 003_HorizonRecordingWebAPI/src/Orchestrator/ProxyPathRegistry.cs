using System.Linq;
using Microsoft.AspNetCore.Routing;

namespace Orchestrator;

/// <summary>
/// Maps request paths (and optional HTTP methods) to a perimeter target (agent-only, frontend-only, or both). Populated once.
/// Paths are lowercased after removing leading '/'; a request path of /api/... matches API route templates shaped "api/...".
/// </summary>
public sealed class ProxyPathRegistry
{
    /// <summary>
    /// Entries keep insertion order, which decides the winner among equal-length matches in Lookup.
    /// </summary>
    private readonly List<(string[] Segments, HashSet<string>? Methods, ProxyTarget Target)> _entries = [];
    private bool _populated;

    public int Count => _entries.Count;

    /// <summary>
    /// Only the first call has any effect; later calls return without rescanning the sources.
    /// </summary>
    public void Populate(IEnumerable<EndpointDataSource> sources)
    {
        if (_populated)
        {
            return;
        }

        // Collect route templates and their perimeter targets from [ProxyTarget] attributes.
        var templateMap = new Dictionary<string, List<(HashSet<string>? Methods, ProxyTarget Target)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var endpointDataSource in sources)
        {
            foreach (var endpoint in endpointDataSource.Endpoints.OfType<RouteEndpoint>())
            {
                // The last metadata entry is taken, so an action-level attribute overrides a
                // controller-level one.
                var attr = endpoint.Metadata.OfType<ProxyTargetAttribute>().LastOrDefault();
                if (attr != null)
                {
                    // RoutePattern.RawText may be null; fall back to string.Empty.
                    var rawPattern = endpoint.RoutePattern.RawText ?? string.Empty;
                    var normalized = rawPattern.TrimStart('/').ToLowerInvariant();
                    // Store the attribute's perimeter target directly. Both is preserved so the
                    // middleware can allow it on either listener; the unmarked case remains
                    // represented by an absent registry entry.
                    var methods = endpoint.Metadata.GetMetadata<HttpMethodMetadata>()?.HttpMethods;
                    // Null means the endpoint has no method restriction and matches any method.
                    var methodSet = methods is null ? null : new HashSet<string>(methods, StringComparer.OrdinalIgnoreCase);

                    if (!templateMap.TryGetValue(normalized, out var targets))
                    {
                        targets = [];
                        templateMap[normalized] = targets;
                    }

                    // Same template with overlapping HTTP methods: an equal target is a duplicate
                    // registration and is dropped when the earlier one covers all its methods (a
                    // wider set is kept for its extra methods); a differing target throws.
                    var duplicate = false;
                    foreach (var entry in targets)
                    {
                        if (!MethodsOverlap(entry.Methods, methodSet))
                        {
                            continue;   // disjoint Http methods, keep both registrations
                        }
                        if (entry.Target != attr.Target)
                        {
                            throw new InvalidOperationException(
                                $"Route '{normalized}' is registered with conflicting ProxyTargets " +
                                $"({entry.Target} vs {attr.Target}) for overlapping HTTP methods.");
                        }
                        if (entry.Methods is null || (methodSet is not null && methodSet.IsSubsetOf(entry.Methods)))
                        {
                            duplicate = true;        // covered dup, drop the second registration
                            break;
                        }
                    }

                    if (!duplicate)
                    {
                        targets.Add((methodSet, attr.Target));
                        // An empty template yields zero segments, matching only the root path
                        // exactly or acting as prefix of any longer path.
                        var segments = normalized.Length == 0
                            ? []
                            : normalized.Split('/');
                        // A template may appear several times here, once per disjoint method set.
                        _entries.Add((segments, methodSet, attr.Target));
                    }
                }
            }
        }

        _populated = true;
    }

    /// <summary>
    /// Two route method sets overlap when either side is unrestricted (null) or the sets
    /// intersect.
    /// </summary>
    private static bool MethodsOverlap(HashSet<string>? a, HashSet<string>? b)
    {
        // An unrestricted side overlaps everything, so a template without methods conflicts with
        // any restricted registration of another target.
        if (a is null || b is null)
        {
            return true;
        }
        return a.Overlaps(b);
    }

    /// <summary>
    /// Match ordering: among entries with an exact segment-count match, as in routing, a literal
    /// segment beats a parameter at the first place they differ, else the first entry wins;
    /// otherwise, the longest shorter template that matches the request as a prefix is returned.
    /// Returns null when nothing matches or the registry is not populated.
    /// </summary>
    public ProxyTarget? Lookup(string requestPath, string method)
    {
        if (!_populated)
        {
            return null;
        }

        var normalized = NormalizeRequestPath(requestPath);
        var parts = normalized.Length == 0
            ? []
            : normalized.Split('/');

        // The first pass takes only entries with exactly as many segments as the request.
        string[]? exactSegments = null;
        ProxyTarget? exactTarget = null;
        foreach (var (segments, methods, target) in _entries)
        {
            if (segments.Length == parts.Length &&
                    MethodMatches(methods, method) &&
                    SegmentsMatch(segments, parts) &&
                    (exactSegments is null || IsMoreLiteral(segments, exactSegments)))
            {
                exactSegments = segments;
                exactTarget = target;
            }
        }
        if (exactSegments is not null)
        {
            return exactTarget;
        }

        // Fallback: among shorter templates, the one with the most segments wins, e.g. "api/x" (2)
        // beats "api" (1) for "/api/x/y/z".
        ProxyTarget? prefixTarget = null;
        var prefixLength = -1;
        foreach (var (segments, methods, target) in _entries)
        {
            if (segments.Length >= parts.Length)
            {
                continue;
            }

            // The strict greater-than keeps the earliest entry when two prefixes have equal
            // length.
            if (segments.Length > prefixLength && MethodMatches(methods, method) && SegmentsMatch(segments, parts))
            {
                prefixTarget = target;
                prefixLength = segments.Length;
            }
        }

        return prefixTarget;
    }

    // An entry without method metadata matches every method.
    private static bool MethodMatches(HashSet<string>? methods, string method)
    {
        return methods is null || methods.Contains(method);
    }

    // Literal segments compare case-insensitively. A single `{...}` segment matches anything.
    private static bool SegmentsMatch(string[] routeSegments, string[] pathSegments)
    {
        for (var i = 0; i < routeSegments.Length; i++)
        {
            var seg = routeSegments[i];
            // The caller guarantees pathSegments is at least as long as routeSegments.
            if (!IsParameter(seg) && !string.Equals(seg, pathSegments[i], StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }

    // Only a whole segment in braces counts as a parameter; "a{id}" is compared literally.
    private static bool IsParameter(string segment)
    {
        return segment.Length >= 2 && segment[0] == '{' && segment[^1] == '}';
    }

    // True when, at the first segment where one of two equally long templates has a parameter and
    // the other a literal, the literal one is the first.
    private static bool IsMoreLiteral(string[] segments, string[] other)
    {
        for (var i = 0; i < segments.Length; i++)
        {
            if (IsParameter(segments[i]) != IsParameter(other[i]))
            {
                return !IsParameter(segments[i]);
            }
        }
        return false;
    }

    public static bool IsApiRequestPath(string? requestPath)
    {
        var normalized = NormalizeRequestPath(requestPath ?? string.Empty);
        return normalized.Equals("api", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("api/", StringComparison.OrdinalIgnoreCase);
    }

    // A single base segment in front of "api" (e.g. /ui/api/...) is dropped so lookups compare the
    // "api/..." path; the result is lowercased without a leading '/'.
    public static string NormalizeRequestPath(string? requestPath)
    {
        var normalized = (requestPath ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return string.Empty;
        }

        // The split limit of 3 keeps everything after the second segment intact, e.g.
        // "/ui/api/a/b" gives "ui", "api", "a/b" and becomes "api/a/b".
        var parts = normalized.Trim('/').Split('/', 3, StringSplitOptions.RemoveEmptyEntries);
        // Only one leading base segment is removed; "/a/b/api/x" is left unchanged.
        if (parts.Length >= 2 && !parts[0].Equals("api", StringComparison.OrdinalIgnoreCase) && parts[1].Equals("api", StringComparison.OrdinalIgnoreCase))
        {
            normalized = parts.Length == 2
                ? "/api"
                : "/api/" + parts[2];
        }

        return normalized.TrimStart('/').ToLowerInvariant();
    }
}
