/*
 * Windows Installer custom actions that read existing settings and key files into session
 * properties, check the passwords entered in the install dialogs, and write bootstrap credentials
 * and grant a service account access. The dialog-facing actions always return Success and report
 * through properties such as HREC_DBTYPE, HREC_DRP_REQUIRED and HREC_PASSWORD_VALIDATION_CODE,
 * falling back to a fixed value on any exception. The writer actions read only CustomActionData,
 * re-run the same Evaluate methods on the parsed passwords, and return Failure to stop the install
 * when data is missing or invalid.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Horizon.Recording.Common.Bootstrap;
using Microsoft.Deployment.WindowsInstaller;

namespace Horizon.Recording.WebAPI.InstallCustomActions;

public static class CustomActions
{
    /// <summary>
    /// Needs at least 8 characters with an uppercase A-Z, a lowercase a-z and a digit, using only
    /// letters, digits and the listed symbols. For example, Passw0rd matches, passw0rd lacks an
    /// uppercase letter, and Passw0rd+ fails on the plus sign.
    /// </summary>
    private static readonly Regex LocalPasswordPattern = new Regex(
        "^(?=[^A-Z]*[A-Z])(?=[^a-z]*[a-z])(?=\\D*\\d)[A-Za-z\\d!$%@#£€*?&]{8,}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant
    );

    /// <summary>
    /// Sets HREC_DBTYPE from the DBType in ServiceSettings.JSON under INSTALLFOLDER. A missing
    /// folder, missing file, unreadable value or exception all leave it "0", and the action never
    /// fails the install.
    /// </summary>
    [CustomAction]
    public static ActionResult ReadDatabaseType(Session session)
    {
        try
        {
            string? installFolder = session["INSTALLFOLDER"];
            int dbType = 0;

            if (!string.IsNullOrEmpty(installFolder))
            {
                string settingsPath = Path.Combine(installFolder, "ServiceSettings.JSON");
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    dbType = ServiceSettingsJson.ReadDbType(json);
                }
            }

            session["HREC_DBTYPE"] = dbType.ToString();
            session.Log("ReadDatabaseType: HREC_DBTYPE={0} (installFolder={1})", dbType, installFolder);
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("ReadDatabaseType failed: {0}", ex.ToString());
            session["HREC_DBTYPE"] = "0";
            return ActionResult.Success;
        }
    }

    /// <summary>
    /// Sets HREC_DRP_REQUIRED to "0" only when the keys file exists and its bytes from
    /// DpapiProtectedFile.Read, decoded as UTF-8, contain a non-empty ClusterSalt. A read exception
    /// also yields "1", so provisioning is requested whenever the state cannot be confirmed.
    /// </summary>
    [CustomAction]
    public static ActionResult IsProvisioningRequired(Session session)
    {
        try
        {
            bool required = true;
            string path = EncryptionKeysPaths.KeysFilePath;

            if (File.Exists(path))
            {
                byte[] plain = DpapiProtectedFile.Read(path);
                string json = Encoding.UTF8.GetString(plain);
                required = !EncryptionKeysPayloadJson.IsProvisioned(json);
            }

            session["HREC_DRP_REQUIRED"] = required ? "1" : "0";
            session.Log("IsProvisioningRequired: HREC_DRP_REQUIRED={0}", session["HREC_DRP_REQUIRED"]);
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("IsProvisioningRequired failed: {0}", ex.ToString());
            session["HREC_DRP_REQUIRED"] = "1";
            return ActionResult.Success;
        }
    }

    /// <summary>
    /// The recovery, administrator and viewer checks all write the same
    /// HREC_PASSWORD_VALIDATION_CODE property, so each step overwrites the previous code. An
    /// exception reports "1", the same code as empty input.
    /// </summary>
    [CustomAction]
    public static ActionResult ValidateRecoveryPassword(Session session)
    {
        try
        {
            string? recoveryPass = session["HREC_RECOVERY_PASSWORD_UI"];
            string? recoveryConfirm = session["HREC_RECOVERY_PASSWORD_CONFIRM"];
            session["HREC_PASSWORD_VALIDATION_CODE"] = EvaluateRecoveryPasswordStep(recoveryPass, recoveryConfirm);
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("ValidateRecoveryPassword failed: {0}", ex.ToString());
            session["HREC_PASSWORD_VALIDATION_CODE"] = "1";
            return ActionResult.Success;
        }
    }

    [CustomAction]
    public static ActionResult ValidateAdministratorPassword(Session session)
    {
        try
        {
            string? adminPass = session["HREC_ADMIN_PASSWORD_UI"];
            string? adminConfirm = session["HREC_ADMIN_PASSWORD_CONFIRM"];
            session["HREC_PASSWORD_VALIDATION_CODE"] = EvaluateAdministratorStep(adminPass, adminConfirm);
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("ValidateAdministratorPassword failed: {0}", ex.ToString());
            session["HREC_PASSWORD_VALIDATION_CODE"] = "1";
            return ActionResult.Success;
        }
    }

    [CustomAction]
    public static ActionResult ValidateViewerPassword(Session session)
    {
        try
        {
            string? adminPass = session["HREC_ADMIN_PASSWORD_UI"];
            string? viewerPass = session["HREC_VIEWER_PASSWORD_UI"];
            string? viewerConfirm = session["HREC_VIEWER_PASSWORD_CONFIRM"];
            session["HREC_PASSWORD_VALIDATION_CODE"] = EvaluateViewerStep(adminPass, viewerPass, viewerConfirm);
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("ValidateViewerPassword failed: {0}", ex.ToString());
            session["HREC_PASSWORD_VALIDATION_CODE"] = "1";
            return ActionResult.Success;
        }
    }

    /// <summary>
    /// The codes are strings so they can be stored directly in installer properties. Recovery-step
    /// failures reuse the Admin codes "2" and "4".
    /// </summary>
    internal static class PasswordCodes
    {
        public const string Ok = "0";
        public const string Empty = "1";
        public const string AdminMismatch = "2";
        public const string ViewerMismatch = "3";
        public const string AdminPolicy = "4";
        public const string ViewerPolicy = "5";
        public const string SamePassword = "6";
    }

    /// <summary>
    /// The null check keeps IsMatch from throwing and reports false instead.
    /// </summary>
    internal static bool MeetsLocalPasswordPolicy(string password)
    {
        return password != null && LocalPasswordPattern.IsMatch(password);
    }

    /// <summary>
    /// Checks run in the order empty, mismatch, policy, and the first failure wins: ("abc", "abd")
    /// returns "2" before the weak password is noticed.
    /// </summary>
    internal static string EvaluateRecoveryPasswordStep(string? recoveryPass, string? recoveryConfirm)
    {
        if (string.IsNullOrEmpty(recoveryPass) || string.IsNullOrEmpty(recoveryConfirm))
        {
            return PasswordCodes.Empty;
        }

        if (!string.Equals(recoveryPass, recoveryConfirm, StringComparison.Ordinal))
        {
            return PasswordCodes.AdminMismatch;
        }

        if (!MeetsLocalPasswordPolicy(recoveryPass))
        {
            return PasswordCodes.AdminPolicy;
        }

        return PasswordCodes.Ok;
    }

    internal static string EvaluateAdministratorStep(string? adminPass, string? adminConfirm)
    {
        if (string.IsNullOrEmpty(adminPass) || string.IsNullOrEmpty(adminConfirm))
        {
            return PasswordCodes.Empty;
        }

        if (!string.Equals(adminPass, adminConfirm, StringComparison.Ordinal))
        {
            return PasswordCodes.AdminMismatch;
        }

        if (!MeetsLocalPasswordPolicy(adminPass))
        {
            return PasswordCodes.AdminPolicy;
        }

        return PasswordCodes.Ok;
    }

    /// <summary>
    /// The admin password is optional here. The same-password code "6" is only reached once the
    /// viewer password has passed its own policy, and it is skipped when adminPass is empty.
    /// </summary>
    internal static string EvaluateViewerStep(string? adminPass, string? viewerPass, string? viewerConfirm)
    {
        if (string.IsNullOrEmpty(viewerPass) || string.IsNullOrEmpty(viewerConfirm))
        {
            return PasswordCodes.Empty;
        }

        if (!string.Equals(viewerPass, viewerConfirm, StringComparison.Ordinal))
        {
            return PasswordCodes.ViewerMismatch;
        }

        if (!MeetsLocalPasswordPolicy(viewerPass))
        {
            return PasswordCodes.ViewerPolicy;
        }

        if (!string.IsNullOrEmpty(adminPass) && string.Equals(adminPass, viewerPass, StringComparison.Ordinal))
        {
            return PasswordCodes.SamePassword;
        }

        return PasswordCodes.Ok;
    }

    /// <summary>
    /// Takes the recovery password and its confirmation from CustomActionData rather than session
    /// properties and validates them again. A blank, unparsable or invalid payload returns Failure
    /// before anything is written.
    /// </summary>
    [CustomAction]
    public static ActionResult WriteRecoveryBootstrap(Session session)
    {
        try
        {
            string raw = session.CustomActionData.ToString();
            if (string.IsNullOrWhiteSpace(raw)
                || !CustomActionDataParser.TryParseRecoveryData(raw, out var recoveryPw, out var recoveryConfirm))
            {
                session.Log("WriteRecoveryBootstrap: CustomActionData missing recovery password.");
                return ActionResult.Failure;
            }

            string recoveryValidation = EvaluateRecoveryPasswordStep(recoveryPw, recoveryConfirm);
            if (recoveryValidation != PasswordCodes.Ok)
            {
                session.Log("WriteRecoveryBootstrap: recovery password validation failed code {0}.", recoveryValidation);
                return ActionResult.Failure;
            }

            BootstrapCredentialStore.WriteRecoveryBootstrapCredentials(recoveryPw);
            // The grant runs only after the credentials are written. An empty account skips it,
            // but an exception from the grant returns Failure after the write has already
            // happened.
            TryGrantServiceAccountAccess(session, CustomActionDataParser.TryParseServiceAccountFromData(raw));
            session.Log("WriteRecoveryBootstrap: bootstrap.dat written.");
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("WriteRecoveryBootstrap failed: {0}", ex.ToString());
            return ActionResult.Failure;
        }
    }

    /// <summary>
    /// Validation and write steps run in this order: parse, admin check, viewer check, write,
    /// grant. Any failure returns before the store is touched.
    /// </summary>
    [CustomAction]
    public static ActionResult WriteAdminBootstrap(Session session)
    {
        try
        {
            string raw = session.CustomActionData.ToString();
            if (string.IsNullOrWhiteSpace(raw))
            {
                session.Log("WriteAdminBootstrap: CustomActionData is empty.");
                return ActionResult.Failure;
            }

            if (!CustomActionDataParser.TryParseCredentialData(raw, out var adminPw, out var viewerPw, out var recoveryPw))
            {
                session.Log("WriteAdminBootstrap: missing administrator or Viewer password.");
                return ActionResult.Failure;
            }

            // Each password is passed as its own confirmation because TryParseCredentialData
            // yields no confirmation values, so only emptiness, policy and admin-viewer equality
            // are actually checked here.
            string adminValidation = EvaluateAdministratorStep(adminPw, adminPw);
            if (adminValidation != PasswordCodes.Ok)
            {
                session.Log("WriteAdminBootstrap: administrator validation failed code {0}.", adminValidation);
                return ActionResult.Failure;
            }

            string viewerValidation = EvaluateViewerStep(adminPw, viewerPw, viewerPw);
            if (viewerValidation != PasswordCodes.Ok)
            {
                session.Log("WriteAdminBootstrap: viewer validation failed code {0}.", viewerValidation);
                return ActionResult.Failure;
            }

            // recoveryPw may be empty. It goes to the store without an Evaluate check, and the log
            // records only whether it was present.
            BootstrapCredentialStore.WriteBootstrapCredentials(adminPw, viewerPw, recoveryPw);
            TryGrantServiceAccountAccess(session, CustomActionDataParser.TryParseServiceAccountFromData(raw));
            session.Log("WriteAdminBootstrap: bootstrap file written (recoveryPassword present={0}).", !string.IsNullOrEmpty(recoveryPw));
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("WriteAdminBootstrap failed: {0}", ex.ToString());
            return ActionResult.Failure;
        }
    }

    /// <summary>
    /// Performs only the service-account grant from CustomActionData. When no account is found, it
    /// logs the skip and still returns Success.
    /// </summary>
    [CustomAction]
    public static ActionResult GrantServiceAccountServerSecrets(Session session)
    {
        try
        {
            string raw = session.CustomActionData.ToString();
            TryGrantServiceAccountAccess(session, CustomActionDataParser.TryParseServiceAccountFromData(raw));
            return ActionResult.Success;
        }
        catch (Exception ex)
        {
            session.Log("GrantServiceAccountServerSecrets failed: {0}", ex.ToString());
            return ActionResult.Failure;
        }
    }

    /// <summary>
    /// An empty or whitespace account skips the grant. The account name is logged, but no password
    /// is.
    /// </summary>
    private static void TryGrantServiceAccountAccess(Session session, string account)
    {
        if (string.IsNullOrWhiteSpace(account))
        {
            session.Log("GrantServiceAccountServerSecrets: no service account in CustomActionData; skipping.");
            return;
        }

        ServerPathSecurity.GrantServiceAccountAccessToServerSecrets(account);
        session.Log("GrantServiceAccountServerSecrets: granted access to {0}.", account);
    }
}
