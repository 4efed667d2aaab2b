using System.IO;
using Horizon.Recording.Common.Types;
using Horizon.Recording.xAgent.Common.Helpers;
using Newtonsoft.Json;

namespace Horizon.Recording.xAgent.Common.Runtime
{
    /// <summary>
    /// State the agent's parts share: the machine configuration last fetched from the server, and
    /// the pairing with the server, kept in PairingData.json beside the agent.
    /// </summary>
    public static class RuntimeObjects
    {
        private static MachineConfiguration machineConfiguration;

        public static string PairingDataPath => $"{xDirectoryHelpers.GetWorkingDirectory()}PairingData.json";

        public static MachineConfiguration GetMachineConfiguration()
        {
            return machineConfiguration;
        }

        public static void SetMachineConfiguration(MachineConfiguration configuration)
        {
            machineConfiguration = configuration;
        }

        public static void UpdatePairingData(SystemPairingData pairingData)
        {
            File.WriteAllText(PairingDataPath, JsonConvert.SerializeObject(pairingData, Formatting.Indented));
        }

        /// <summary>
        /// The saved pairing, or null when this machine has not been registered.
        /// </summary>
        public static SystemPairingData GetPairingData()
        {
            return File.Exists(PairingDataPath) ? JsonConvert.DeserializeObject<SystemPairingData>(File.ReadAllText(PairingDataPath)) : null;
        }
    }
}
