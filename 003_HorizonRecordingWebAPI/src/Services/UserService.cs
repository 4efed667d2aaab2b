/*
 * Checks sign-in credentials and turns the matching account into a User that carries its effective
 * privileges. Authenticate reads the database configuration first. When LDAP sign-in is enabled
 * and the name contains '@', the directory alone decides the outcome and local accounts are never
 * consulted. Otherwise the local account is matched by name ignoring case, its stored hash is
 * verified and upgraded if needed, and its privileges are built by BuildLocalUserEffectiveTokens.
 * The failure paths shown return null instead of throwing, so callers treat null as a rejected
 * sign-in.
 */
using Horizon.Recording.WebAPI.Helpers.Crypto;
using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Helpers;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.Models;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Services
{
    public class UserService : IUserService
    {
        private AppDBContext _dbContext;
        private IStringLocalizer<Resource> _localize;

        public UserService(AppDBContext _context, IStringLocalizer<Resource> localize)
        {
            this._dbContext = _context;
            this._localize = localize;
        }

        public async Task<User> Authenticate(string username, string password)
        {

            DBConfiguration dbc = new DBConfiguration(this._dbContext);
            var config = await dbc.GetDbConfig();     

            // A name without '@' always goes to local accounts, even with LDAP enabled. A name
            // with '@' goes to LDAP only while LDAP is enabled; otherwise it is looked up locally
            // like any other name.
            if (config.enableLDAPAuthentication && username.Contains("@"))            
            {       

                NLog.LogManager.GetCurrentClassLogger().Debug("Attempting to use LDAP for this logon: {0}", username);

                using (var LDAP = new LDAPHelper(config.LDAPConfig, this._localize))
                {
                    string errorMessage = "";
                    // OpenConnection reports its reason through errorMessage, which is only used
                    // by the log line in the else branch.
                    var res = LDAP.OpenConnection(out errorMessage);
                    if (res)
                    {
                        try
                        {
                            var ldapUser = LDAP.Logon(username, password);
                            // The audit row is written only after Logon returns. If Logon or
                            // SaveChanges throws, the catch logs it and returns null, so a failed
                            // audit save also rejects an LDAP user who would otherwise have signed
                            // in. Local sign-ins below write no audit row.
                            this._dbContext.AuditTrail.Add(new DB.AuditItem()
                            {
                                Time = DateTime.UtcNow,
                                EventType = DB.AuditType.Logon,
                                AuditType = "AuditUserLogon",
                                UserName = username
                            });

                            this._dbContext.SaveChanges();
                            
                            return ldapUser;
                        }
                        catch (Exception ex)
                        {
                            NLog.LogManager.GetCurrentClassLogger().Warn("Could not authenticate user: {0} - with error: {1}", username, ex);
                            return null;
                        }
                    }
                    else
                    {
                        NLog.LogManager.GetCurrentClassLogger().Warn("Could not open ldap connection: {0}", errorMessage);
                        return null;
                    }
                }
            }                           

            NLog.LogManager.GetCurrentClassLogger().Debug("Attempting to use Local User Account for this logon: {0}", username);
            // Both sides are lowercased, so 'Admin' and 'admin' match the same row. If several
            // names differ only by case, the first row returned wins.
            var localUser = await this._dbContext.LocalUsers.FirstOrDefaultAsync(x => x.UserName.ToLower() == username.ToLower());

            if (localUser == null)
            {
                NLog.LogManager.GetCurrentClassLogger().Debug("User {0} not found or password incorrect", username);
                return null;
            }
            
            // Verify password using secure hashing
            var passwordValid = PasswordHashing.VerifyPassword(password, localUser.Password);
            // An unknown name and a wrong password log the same text and both return null, so a
            // caller cannot tell them apart.
            if (!passwordValid)
            {
                NLog.LogManager.GetCurrentClassLogger().Debug("User {0} not found or password incorrect", username);
                return null;
            }
            
            // Check if password needs rehashing (legacy migration)
            if (PasswordHashing.NeedsRehash(localUser.Password))
            {
                // The plain password is only at hand here, after a successful check, so the
                // upgrade has to happen during sign-in. The new hash is saved before the User is
                // built.
                NLog.LogManager.GetCurrentClassLogger().Debug("Upgrading legacy password hash for user {0}", localUser.UserName);
                localUser.Password = PasswordHashing.HashPassword(password);
                await this._dbContext.SaveChangesAsync();
            }

            NLog.LogManager.GetCurrentClassLogger().Debug("Found local user {0}", localUser.UserName);

            // A new User is returned instead of the tracked account row, and it carries only the
            // name, the privilege tokens and the two flags.
            var user = new User()
            {
                UserName = localUser.UserName,
                EffectiveAccessTokens = BuildLocalUserEffectiveTokens(localUser),
                BuiltIn = localUser.BuiltIn,
                IsAdmin = localUser.IsAdmin
            };

            return user;
        }

        public async Task<IEnumerable<User>> GetAll()
        {
            // Loads every local account with no filter or paging, typed as the base User.
            var localUserDbItems = await this._dbContext.LocalUsers.ToListAsync();
            return localUserDbItems;
        }

        /// <summary>
        /// Admins get one token per row in Privileges: RECORDING-type privileges at GLOBAL level,
        /// and all others with an empty level list. Anyone else gets the same fixed pair,
        /// VIEW_RECORDING and VIEW_DASHBOARD, both at GLOBAL, whatever the database holds.
        /// </summary>
        private List<EffectiveAccessToken> BuildLocalUserEffectiveTokens(User user)
        {
            var tokens = new List<EffectiveAccessToken>();
            if (user.IsAdmin)
            {
                tokens.AddRange(this._dbContext.Privileges.Select(p =>
                    new EffectiveAccessToken
                    {
                        Privilege = p.Name,
                        AccessLevels = p.Type == PrivilegeType.RECORDING
                            ? new List<string>() { AccessLevelType.GLOBAL.ToString() }
                            : new List<string>()
                    }));

                // nameof gives the enum member's name as text. A Privileges row whose Name equals
                // that text satisfies the check; if no such row exists, the token is appended
                // here, so an admin always holds SERVICE_SETTINGS.
                const string serviceSettingsPrivilege = nameof(PrivilegeCode.SERVICE_SETTINGS);
                if (!tokens.Any(t => t.Privilege == serviceSettingsPrivilege))
                {
                    tokens.Add(new EffectiveAccessToken
                    {
                        Privilege = serviceSettingsPrivilege,
                        AccessLevels = new List<string>()
                    });
                }
            }
            else
            {
                tokens = new List<EffectiveAccessToken>()
                {
                    new()
                    {
                        Privilege = PrivilegeCode.VIEW_RECORDING.ToString(),
                        AccessLevels = new List<string>()
                        {
                            AccessLevelType.GLOBAL.ToString(),
                        }
                    },
                    new()
                    {
                        Privilege = PrivilegeCode.VIEW_DASHBOARD.ToString(),
                        AccessLevels = new List<string>()
                        {
                            AccessLevelType.GLOBAL.ToString()
                        }
                    }
                };
            }
            return tokens;
        }
    }
}
