using Microsoft.Deployment.WindowsInstaller;

namespace Horizon.Recording.WebAPI.InstallCustomActions;

/// <summary>
/// Reads the deferred actions' CustomActionData ("Key=Value;Key=Value", ";;" for a ";" in a value).
/// The installer authoring passes the same property names the UI-time actions read:
///   HREC_ADMIN_PASSWORD_UI        administrator password
///   HREC_VIEWER_PASSWORD_UI       viewer password
///   HREC_RECOVERY_PASSWORD_UI     recovery password
///   HREC_RECOVERY_PASSWORD_CONFIRM recovery password confirmation
///   HREC_SERVICE_ACCOUNT          account the server service runs as (no action reads a property
///                                 for it, so it takes the same prefix)
/// </summary>
public static class CustomActionDataParser
{
    public const string AdminPasswordKey = "HREC_ADMIN_PASSWORD_UI";
    public const string ViewerPasswordKey = "HREC_VIEWER_PASSWORD_UI";
    public const string RecoveryPasswordKey = "HREC_RECOVERY_PASSWORD_UI";
    public const string RecoveryConfirmKey = "HREC_RECOVERY_PASSWORD_CONFIRM";
    public const string ServiceAccountKey = "HREC_SERVICE_ACCOUNT";

    /// <summary>False when the recovery password is missing; the confirmation is checked by the caller.</summary>
    public static bool TryParseRecoveryData(string raw, out string recoveryPassword, out string recoveryConfirm)
    {
        var data = new CustomActionData(raw);
        recoveryPassword = data[RecoveryPasswordKey];
        recoveryConfirm = data[RecoveryConfirmKey];
        return !string.IsNullOrEmpty(recoveryPassword);
    }

    /// <summary>False when the administrator or viewer password is missing; the recovery password may be empty.</summary>
    public static bool TryParseCredentialData(string raw, out string adminPassword, out string viewerPassword, out string recoveryPassword)
    {
        var data = new CustomActionData(raw);
        adminPassword = data[AdminPasswordKey];
        viewerPassword = data[ViewerPasswordKey];
        recoveryPassword = data[RecoveryPasswordKey];
        return !string.IsNullOrEmpty(adminPassword) && !string.IsNullOrEmpty(viewerPassword);
    }

    /// <summary>Null when no account is given, which the callers treat as nothing to grant.</summary>
    public static string TryParseServiceAccountFromData(string raw)
    {
        return new CustomActionData(raw)[ServiceAccountKey];
    }
}
