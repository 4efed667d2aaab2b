using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.Models.Authentication;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// Talks to the directory (Active Directory, or any LDAP v3 server with its attributes):
    /// users are found by userPrincipalName, groups are objectClass=group with member,
    /// sAMAccountName and a binary objectSid, which callers see in its S-1-... string form.
    /// </summary>
    public class LDAPHelper : IDisposable
    {
        private readonly LdapConfiguration _config;
        private readonly IStringLocalizer<Resource> _localize;
        private LdapConnection _connection;

        public LDAPHelper(LdapConfiguration config, IStringLocalizer<Resource> localize)
        {
            _config = config;
            _localize = localize;
        }

        /// <summary>
        /// Binds with the configured account; false with the reason when the server cannot be
        /// reached or refuses the account.
        /// </summary>
        public bool OpenConnection(out string errorMessage)
        {
            errorMessage = "";
            try
            {
                _connection?.Dispose();
                _connection = Connect(_config.BindUser, Encryption.DecryptStringFromBase64String(_config.EncryptedPassword));
                return true;
            }
            catch (Exception e)
            {
                _connection = null;
                errorMessage = _localize["LDAPConnectionFailed", e.Message].Value;
                return false;
            }
        }

        /// <summary>
        /// Checks the user's password with a bind of its own and returns the user with the
        /// privileges that the roles grant to the user's entry and groups. Throws when the user is
        /// unknown or the password is wrong.
        /// </summary>
        public User Logon(string username, string password)
        {
            // An empty password would make the bind anonymous, which the server accepts.
            if (string.IsNullOrEmpty(password))
            {
                throw new UnauthorizedAccessException("Empty password for " + username);
            }
            var entry = Search("(&(objectClass=user)(userPrincipalName=" + EscapeFilterValue(username) + "))").FirstOrDefault()
                ?? throw new KeyNotFoundException("No directory user " + username);
            using (Connect(entry.DistinguishedName, password))
            {
            }
            var dns = Search("(&(objectClass=group)(member=" + EscapeFilterValue(entry.DistinguishedName) + "))")
                .Select(x => x.DistinguishedName).ToList();
            dns.Add(entry.DistinguishedName);
            return new User
            {
                UserName = username,
                EffectiveAccessTokens = GetEffectiveAccessTokens(dns)
            };
        }

        public List<ADGroup> GetGroupBySID(List<string> sids)
        {
            if (sids.Count == 0)
            {
                return new List<ADGroup>();
            }
            string terms = string.Concat(sids.Select(x => "(objectSid=" + EscapeFilterValue(SidToBytes(x)) + ")"));
            return FindGroups("(&(objectClass=group)(|" + terms + "))");
        }

        /// <summary>
        /// Binds with the configured account and reads the base entry.
        /// </summary>
        public LDAPTestResult TestConfiguration()
        {
            if (!OpenConnection(out string error))
            {
                return new LDAPTestResult { Result = false, ErrorReason = error };
            }
            try
            {
                _connection.SendRequest(new SearchRequest(_config.BaseDN, "(objectClass=*)", SearchScope.Base, "1.1"));
                return new LDAPTestResult { Result = true };
            }
            catch (Exception e)
            {
                return new LDAPTestResult { Result = false, ErrorReason = _localize["LDAPSearchFailed", _config.BaseDN, e.Message].Value };
            }
        }

        /// <summary>
        /// The value of a leading CN, e.g. "CN=Sales\, EMEA,OU=Groups,DC=example,DC=com" gives
        /// "Sales, EMEA"; any other name comes back unchanged.
        /// </summary>
        public static string ExtractCommonName(string dn)
        {
            if (dn == null || !dn.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
            {
                return dn;
            }
            var name = new StringBuilder();
            for (int i = 3; i < dn.Length && dn[i] != ',' && dn[i] != '+'; i++)
            {
                if (dn[i] == '\\' && i + 1 < dn.Length)
                {
                    i++;
                }
                name.Append(dn[i]);
            }
            return name.ToString().Trim();
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

        internal List<ADGroup> FindGroups(string filter)
        {
            return Search(filter, "sAMAccountName", "objectSid").Select(x => new ADGroup
            {
                Dn = x.DistinguishedName,
                sAMAccountName = x.Attributes["sAMAccountName"]?.GetValues(typeof(string)).FirstOrDefault() as string,
                sid = x.Attributes["objectSid"]?.GetValues(typeof(byte[])).FirstOrDefault() is byte[] sid ? SidToString(sid) : null
            }).ToList();
        }

        /// <summary>
        /// Escapes a value for an LDAP search filter (RFC 4515).
        /// </summary>
        internal static string EscapeFilterValue(string value)
        {
            var escaped = new StringBuilder();
            foreach (char c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                {
                    escaped.AppendFormat("\\{0:x2}", (int)c);
                }
                else
                {
                    escaped.Append(c);
                }
            }
            return escaped.ToString();
        }

        private static string EscapeFilterValue(byte[] value)
        {
            return string.Concat(value.Select(b => "\\" + b.ToString("x2")));
        }

        /// <summary>
        /// A binary SID is revision, sub-authority count, a 48-bit big-endian authority and
        /// 32-bit little-endian sub-authorities; its text form is S-revision-authority-sub-...
        /// </summary>
        private static string SidToString(byte[] sid)
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
            {
                authority = (authority << 8) | sid[i];
            }
            var text = new StringBuilder("S-" + sid[0] + "-" + authority);
            for (int i = 0; i < sid[1]; i++)
            {
                text.Append('-').Append(BinaryPrimitives.ReadUInt32LittleEndian(sid.AsSpan(8 + 4 * i)));
            }
            return text.ToString();
        }

        private static byte[] SidToBytes(string sid)
        {
            string[] parts = sid.Split('-');
            var bytes = new byte[8 + 4 * (parts.Length - 3)];
            bytes[0] = byte.Parse(parts[1]);
            bytes[1] = (byte)(parts.Length - 3);
            long authority = long.Parse(parts[2]);
            for (int i = 7; i >= 2; i--, authority >>= 8)
            {
                bytes[i] = (byte)authority;
            }
            for (int i = 3; i < parts.Length; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(8 + 4 * (i - 3)), uint.Parse(parts[i]));
            }
            return bytes;
        }

        private LdapConnection Connect(string user, string password)
        {
            var connection = new LdapConnection(new LdapDirectoryIdentifier(_config.Server, _config.Port));
            connection.AuthType = AuthType.Basic;
            connection.SessionOptions.ProtocolVersion = 3;
            connection.SessionOptions.SecureSocketLayer = _config.UseSSL;
            try
            {
                connection.Bind(new NetworkCredential(user, password));
            }
            catch
            {
                connection.Dispose();
                throw;
            }
            return connection;
        }

        private List<SearchResultEntry> Search(string filter, params string[] attributes)
        {
            if (_connection == null)
            {
                throw new InvalidOperationException("The directory connection is not open.");
            }
            var response = (SearchResponse)_connection.SendRequest(new SearchRequest(_config.BaseDN, filter, SearchScope.Subtree, attributes));
            return response.Entries.Cast<SearchResultEntry>().ToList();
        }

        /// <summary>
        /// Each permission held by one of the entities (the user's entry and groups, matched by
        /// DN ignoring case) adds its access level and pools to every privilege of its role.
        /// </summary>
        private static List<EffectiveAccessToken> GetEffectiveAccessTokens(List<string> dns)
        {
            using (AppDBContext context = DBHelpers.GetDBContext())
            {
                var entityIds = context.Entities.AsNoTracking().ToList()
                    .Where(x => dns.Contains(x.Dn, StringComparer.OrdinalIgnoreCase))
                    .Select(x => x.Id).ToList();
                var levels = context.Accesslevels.AsNoTracking().ToDictionary(x => x.Id, x => x.Name);
                var tokens = new Dictionary<string, EffectiveAccessToken>();
                foreach (var permission in context.Permissions.AsNoTracking().Where(x => entityIds.Contains(x.EntityId)).ToList())
                {
                    var pools = context.PoolEntitlements.Where(x => x.PermissionId == permission.Id).Select(x => x.Pool).ToList();
                    var privileges = context.RolePrivileges.Where(x => x.RoleId == permission.RoleId)
                        .Join(context.Privileges, rp => rp.PrivilegeId, p => p.Id, (rp, p) => p.Name).ToList();
                    foreach (string privilege in privileges)
                    {
                        if (!tokens.TryGetValue(privilege, out var token))
                        {
                            tokens[privilege] = token = new EffectiveAccessToken { Privilege = privilege };
                        }
                        token.AccessLevels = token.AccessLevels.Union(new[] { levels[permission.AccessLevelId] }).ToList();
                        token.Pools = token.Pools.Union(pools, StringComparer.OrdinalIgnoreCase).ToList();
                    }
                }
                return tokens.Values.ToList();
            }
        }
    }
}
