namespace Horizon.Recording.Common.Types
{
    public class MachineVersion
    {
        public string machineName { get; set; }
        public string RecordingVersion { get; set; }
        public string HorizonVersion { get; set; }
    }
}
