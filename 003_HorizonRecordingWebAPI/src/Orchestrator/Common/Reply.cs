namespace Orchestrator.Common;

/// <summary>
/// Body of an error answer that carries one value, such as the localized message PlayController
/// returns with 404 and 422.
/// </summary>
public class Reply<T>
{
    public T Value { get; set; }

    public Reply(T value)
    {
        Value = value;
    }
}
