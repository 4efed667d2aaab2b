/*
 * Writes, reads and deletes a local credentials file holding initial administrator, Viewer and
 * recovery passwords. Each write method checks its arguments, creates the product data directory,
 * builds a payload stamped with the current UTC time, validates it and hands it to WritePayload.
 * WritePayload serializes the payload to JSON, stores it through DpapiProtectedFile and then
 * restricts access to the file. Reads go through TryReadPayload, which reports failures as an
 * error message instead of throwing. The delete helpers keep a recovery-only file unless told
 * otherwise.
 */
using System;
using System.IO;
using System.Text;

namespace Horizon.Recording.Common.Bootstrap;

public static class BootstrapCredentialStore
{
    /// <summary>Writes a payload holding only the administrator password.</summary>
    public static void WriteAdministratorBootstrapFile(string administratorPlainTextPassword)
    {
        // Null and empty both count as missing, and the check runs before any directory or file is
        // touched.
        if (string.IsNullOrEmpty(administratorPlainTextPassword))
        {
            throw new ArgumentException("Administrator password is required.", "administratorPlainTextPassword");
        }

        EnsureProductDataDirectoryExists();

        var payload = new BootstrapLocalCredentialsPayload
        {
            CreatedUtc = DateTime.UtcNow,
            AdministratorPassword = administratorPlainTextPassword
        };

        // Validation runs before writing, so a payload the reader would reject never reaches disk;
        // ValidateOrThrow requires a Viewer password unless only a recovery password is set.
        payload.ValidateOrThrow();
        WritePayload(payload);
    }

    public static void WriteBootstrapCredentials(string administratorPlainTextPassword, string viewerPlainTextPassword)
    {
        // Passing null leaves RecoveryPassword unset in the payload.
        WriteBootstrapCredentials(administratorPlainTextPassword, viewerPlainTextPassword, null);
    }

    public static void WriteBootstrapCredentials(string administratorPlainTextPassword, string viewerPlainTextPassword, string recoveryPassword)
    {
        if (string.IsNullOrEmpty(administratorPlainTextPassword))
        {
            throw new ArgumentException("Administrator password is required.", "administratorPlainTextPassword");
        }

        if (string.IsNullOrEmpty(viewerPlainTextPassword))
        {
            throw new ArgumentException("Viewer password is required.", "viewerPlainTextPassword");
        }

        EnsureProductDataDirectoryExists();

        var payload = new BootstrapLocalCredentialsPayload
        {
            CreatedUtc = DateTime.UtcNow,
            AdministratorPassword = administratorPlainTextPassword,
            ViewerPassword = viewerPlainTextPassword,
            RecoveryPassword = string.IsNullOrEmpty(recoveryPassword) ? null : recoveryPassword
        };

        payload.ValidateOrThrow();
        WritePayload(payload);
    }

    public static void WriteRecoveryBootstrapCredentials(string recoveryPassword)
    {
        if (string.IsNullOrEmpty(recoveryPassword))
        {
            throw new ArgumentException("Recovery password is required.", "recoveryPassword");
        }

        EnsureProductDataDirectoryExists();

        // Only RecoveryPassword is set, which is the one shape ValidateOrThrow accepts without
        // administrator and Viewer passwords; TryDeleteBootstrapFileIfPresent keeps such a file by
        // default.
        var payload = new BootstrapLocalCredentialsPayload
        {
            CreatedUtc = DateTime.UtcNow,
            RecoveryPassword = recoveryPassword
        };

        payload.ValidateOrThrow();
        WritePayload(payload);
    }

    public static bool TryReadBootstrapCredentials(out string administratorPassword, out string viewerPassword, out string errorMessage)
    {
        // This overload reads the recovery password but discards it.
        string rec;
        return TryReadBootstrapCredentials(out administratorPassword, out viewerPassword, out rec, out errorMessage);
    }

    public static bool TryReadBootstrapCredentials(out string administratorPassword, out string viewerPassword, out string recoveryPassword, out string errorMessage)
    {
        // All outputs start as null, so callers see nulls whenever false is returned.
        administratorPassword = null;
        viewerPassword = null;
        recoveryPassword = null;
        errorMessage = null;

        BootstrapLocalCredentialsPayload payload;
        if (!TryReadPayload(out payload, out errorMessage))
        {
            return false;
        }

        // For a recovery-only file these two are null, yet true is still returned.
        administratorPassword = payload.AdministratorPassword;
        viewerPassword = payload.ViewerPassword;
        recoveryPassword = payload.RecoveryPassword;
        return true;
    }

    /// <summary>
    /// Returns false when no file exists, or when includeRecoveryOnly is false and the file reads
    /// as a recovery-only payload. A file that cannot be read or validated is deleted anyway. True
    /// means a delete was attempted, because TryDelete swallows its own failures.
    /// </summary>
    public static bool TryDeleteBootstrapFileIfPresent(bool includeRecoveryOnly = false)
    {
        string path = BootstrapCredentialPaths.BootstrapFilePath;
        if (!File.Exists(path))
        {
            return false;
        }

        if (!includeRecoveryOnly)
        {
            BootstrapLocalCredentialsPayload payload;
            string err;
            if (TryReadPayload(out payload, out err) && payload != null && IsRecoveryOnlyPayload(payload))
            {
                return false;
            }
        }

        TryDelete(path);
        return true;
    }

    public static bool TryReadAndDeleteBootstrapCredentials(out string administratorPassword, out string viewerPassword, out string errorMessage)
    {
        if (!TryReadBootstrapCredentials(out administratorPassword, out viewerPassword, out errorMessage))
        {
            return false;
        }

        // This call uses the default argument, so a recovery-only file survives it while the
        // method still returns true with null administrator and Viewer passwords.
        TryDeleteBootstrapFileIfPresent();
        return true;
    }

    /// <summary>
    /// One-shot: reads administrator password and deletes the bootstrap file so it cannot be read again.
    /// </summary>
    public static bool TryReadAndDeleteAdministratorPassword(out string administratorPassword, out string errorMessage)
    {
        administratorPassword = null;
        errorMessage = null;

        BootstrapLocalCredentialsPayload payload;
        if (!TryReadPayload(out payload, out errorMessage))
        {
            return false;
        }

        payload.ValidateOrThrow();
        administratorPassword = payload.AdministratorPassword;

        // The file is removed without the recovery-only check in TryDeleteBootstrapFileIfPresent,
        // so a recovery password stored alongside is deleted as well.
        TryDelete(BootstrapCredentialPaths.BootstrapFilePath);
        return true;
    }

    private static void WritePayload(BootstrapLocalCredentialsPayload payload)
    {
        string path = BootstrapCredentialPaths.BootstrapFilePath;
        string json = BootstrapPayloadJson.Serialize(payload);
        byte[] plain = Encoding.UTF8.GetBytes(json);
        DpapiProtectedFile.Write(path, plain);
        // If restricting access fails, the file that was just written is deleted and the original
        // exception is rethrown, so the file is not left on disk with its default permissions.
        try
        {
            ServerPathSecurity.RestrictFileToAdministratorsAndSystem(path);
        }
        catch
        {
            TryDelete(path);
            throw;
        }
    }

    private static bool TryReadPayload(out BootstrapLocalCredentialsPayload payload, out string errorMessage)
    {
        payload = null;
        errorMessage = null;

        string path = BootstrapCredentialPaths.BootstrapFilePath;
        if (!File.Exists(path))
        {
            // The message names the expected path so the caller can report where the file was
            // looked for.
            errorMessage = "Bootstrap file not found at '"
                           + BootstrapCredentialPaths.BootstrapFilePath
                           + "'. Run the installer so it writes bootstrap credentials before first service start.";
            return false;
        }

        // Any exception from reading, decoding, deserializing or validating becomes errorMessage
        // instead of propagating to the caller.
        try
        {
            byte[] protectedBytes = DpapiProtectedFile.Read(path);
            string json = Encoding.UTF8.GetString(protectedBytes);
            payload = BootstrapPayloadJson.Deserialize(json);
            if (payload == null)
            {
                errorMessage = "Bootstrap file could not be deserialized.";
                return false;
            }

            // Validation failures, such as an unsupported schema version, reach the caller through
            // the catch below as errorMessage.
            payload.ValidateOrThrow();
            return true;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return false;
        }
    }

    private static bool IsRecoveryOnlyPayload(BootstrapLocalCredentialsPayload payload)
    {
        // Recovery must be set and both other passwords must be null or empty. This matches the
        // shape that ValidateOrThrow accepts early.
        return !string.IsNullOrEmpty(payload.RecoveryPassword)
               && string.IsNullOrEmpty(payload.AdministratorPassword)
               && string.IsNullOrEmpty(payload.ViewerPassword);
    }

    private static void EnsureProductDataDirectoryExists()
    {
        // CreateDirectory also creates missing parent folders and does nothing if the directory
        // already exists.
        Directory.CreateDirectory(BootstrapCredentialPaths.ProductDataDirectoryPath);
    }

    private static void TryDelete(string path)
    {
        try
        {
            // The existence check and the catch-all mean a missing or locked file causes no
            // exception here.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }
}
