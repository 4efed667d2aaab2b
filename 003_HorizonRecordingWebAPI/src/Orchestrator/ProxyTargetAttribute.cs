namespace Orchestrator;

/// <summary>
/// Marks an action or controller with its intended perimeter visibility.
/// Read by ProxyPathRegistry and ProxyTargetActionFilter to reject cross-perimeter requests.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
public sealed class ProxyTargetAttribute : Attribute
{
    public ProxyTarget Target { get; }

    public ProxyTargetAttribute(ProxyTarget target)
    {
        Target = target;
    }
}

/// <summary>
/// Target perimeter for an API action.
/// </summary>
public enum ProxyTarget
{
    /// <summary>
    /// Names double as X-Proxy-Source values, so renaming a member changes the header that is
    /// accepted.
    /// </summary>
    Agent,
    Frontend,
    Both
}
