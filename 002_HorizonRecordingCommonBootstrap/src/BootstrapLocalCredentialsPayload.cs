/*
 * Holds the credentials kept in the protected bootstrap file, along with a schema version that
 * defaults to the current one. ValidateOrThrow checks the version first, then accepts either a
 * recovery-only payload or one with both administrator and Viewer passwords.
 */
using System;

namespace Horizon.Recording.Common.Bootstrap;

/// <summary>
/// Plaintext payload serialized to JSON before DPAPI protection.
/// </summary>
public sealed class BootstrapLocalCredentialsPayload
{
    /// <summary>
    /// New instances get the current version, so only a payload whose version was set to another
    /// value fails the first check.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    public DateTime CreatedUtc { get; set; }

    /// <summary>Initial administrator password (plaintext only inside this protected file).</summary>
    public string AdministratorPassword { get; set; }

    /// <summary>Initial Viewer password.</summary>
    public string ViewerPassword { get; set; }

    /// <summary>Optional recovery password.</summary>
    public string RecoveryPassword { get; set; }

    public const int CurrentSchemaVersion = 1;

    public void ValidateOrThrow()
    {
        if (SchemaVersion != CurrentSchemaVersion)
        {
            throw new InvalidOperationException(string.Format(
                "Unsupported bootstrap schema version {0}.",
                SchemaVersion));
        }

        // Example: recovery "r" with administrator and Viewer empty returns here, while
        // administrator "a" alone falls through and throws at the Viewer check.
        if (!string.IsNullOrEmpty(RecoveryPassword) && string.IsNullOrEmpty(AdministratorPassword) && string.IsNullOrEmpty(ViewerPassword))
        {
            return;
        }

        if (string.IsNullOrEmpty(AdministratorPassword))
        {
            throw new InvalidOperationException("Bootstrap payload is missing administrator password.");
        }

        if (string.IsNullOrEmpty(ViewerPassword))
        {
            throw new InvalidOperationException("Bootstrap payload is missing Viewer password.");
        }
    }
}
