using System.Collections.Generic;
using System.Linq;
using Horizon.Recording.WebAPI.ViewModels;

namespace Horizon.Recording.WebAPI.Helpers
{
    /// <summary>
    /// Maps stored machines to the view the machine list shows; the refresh token is left out.
    /// </summary>
    public static class MachineHelper
    {
        public static IEnumerable<RegisteredMachine> GetRegisteredMachines(List<DB.Machine> machines)
        {
            return machines.Select(x => new RegisteredMachine
            {
                id = x.ID,
                name = x.Name,
                isTemplate = x.IsTemplate,
                lastSeen = x.LastSeen,
                horizonVersion = x.HorizonVersion,
                version = x.Version
            });
        }
    }
}
