namespace Horizon.Recording.WebAPI.Models.Authentication
{
    /// <summary>
    /// The directory settings kept in DBServiceSettings.LDAPConfig; LDAPHelper reads them. The
    /// bind password is stored encrypted (Encryption.EncryptStringToBase64String) in
    /// EncryptedPassword; a client posts it in plain text and the server encrypts it.
    /// </summary>
    public class LdapConfiguration
    {
        /// <summary>Host name or address of the directory server.</summary>
        public string Server { get; set; } = "";
        /// <summary>389 for LDAP, 636 for LDAPS.</summary>
        public int Port { get; set; } = 389;
        public bool UseSSL { get; set; }
        /// <summary>Where users and groups are searched, e.g. DC=example,DC=com.</summary>
        public string BaseDN { get; set; } = "";
        /// <summary>The account the server binds with to search (a DN, or a UPN on Active Directory).</summary>
        public string BindUser { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
    }
}
