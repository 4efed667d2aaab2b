using System.Runtime.InteropServices;

namespace Horizon.Recording.xAgent.Common.Types
{
    /// <summary>
    /// What the recorder knows of a session, filled by SessionRecorderAPI.Helper.GetSessionInfo.
    /// BlastExtreme_PrimarySession_StartTime is in seconds since 1970 (UTC).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public class BlastSessionInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Broker_GatewayHost;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string IP_Address;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Machine_Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Broker_Farm_ID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Broker_GatewayLocation;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Launch_ID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Broker_UserName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Broker_DomainName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Launch_SessionType;
        public long BlastExtreme_PrimarySession_StartTime;
    }
}
