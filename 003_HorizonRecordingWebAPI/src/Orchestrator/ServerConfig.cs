/*
 * Holds one server entry's settings as init-only values; properties left unset keep the defaults
 * shown, and the DataAnnotations attributes let a validator reject a blank name and out-of-range
 * counts and delays.
 */
using System.ComponentModel.DataAnnotations;

namespace Orchestrator;

public sealed class ServerConfig
{
    /// <summary>
    /// With AllowEmptyStrings false, an empty or whitespace-only name fails validation just like a
    /// missing one; the required modifier only forces an initializer to set it.
    /// </summary>
    [Required(AllowEmptyStrings = false, ErrorMessage = "'Name' is required for every server entry.")]
    public required string Name { get; init; }

    public bool AutoRestart { get; init; }

    [Range(0, int.MaxValue, ErrorMessage = "'MaxRestarts' must be 0 or greater.")]
    public int MaxRestarts { get; init; } = 3;

    [Range(1, int.MaxValue, ErrorMessage = "'RestartBaseDelayMs' must be at least 1 ms.")]
    public int RestartBaseDelayMs { get; init; } = 1_000;

    [Range(1, int.MaxValue, ErrorMessage = "'RestartMaxDelayMs' must be at least 1 ms.")]
    public int RestartMaxDelayMs { get; init; } = 30_000;

    [Range(0, int.MaxValue, ErrorMessage = "'RestartJitterMs' must be 0 or greater.")]
    public int RestartJitterMs { get; init; } = 500;

    [Range(0, int.MaxValue, ErrorMessage = "'RestartBudgetResetMs' must be 0 or greater.")]
    public int RestartBudgetResetMs { get; init; } = 5 * 60_000;
}
