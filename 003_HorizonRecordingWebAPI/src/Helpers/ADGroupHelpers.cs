using Horizon.Recording.WebAPI.DB;
using Horizon.Recording.WebAPI.Localize;
using Horizon.Recording.WebAPI.ViewModels;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Horizon.Recording.WebAPI.Helpers
{
    public static class ADGroupHelpers
    {
        /// <summary>
        /// The directory groups whose sAMAccountName starts with the name, read with the stored
        /// directory settings. Throws when the directory cannot be reached.
        /// </summary>
        public static async Task<List<ADGroup>> LookupADGroupByName(string name, IStringLocalizer<Resource> localize)
        {
            Models.DBServiceSettings settings;
            using (AppDBContext context = DBHelpers.GetDBContext())
            {
                settings = await new DBConfiguration(context).GetDbConfig();
            }
            using (var ldap = new LDAPHelper(settings.LDAPConfig, localize))
            {
                if (!ldap.OpenConnection(out string error))
                {
                    throw new InvalidOperationException(error);
                }
                return ldap.FindGroups("(&(objectClass=group)(sAMAccountName=" + LDAPHelper.EscapeFilterValue(name) + "*))");
            }
        }
    }
}
