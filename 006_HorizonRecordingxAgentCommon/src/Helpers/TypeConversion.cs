/*
 * Maps session information between three shapes. A BlastSessionInfo becomes either a
 * SessionDetails for a new recording or an ActiveSessionDetails for a session that is not
 * recording. An existing SessionDetails plus a thread state becomes an ActiveSessionDetails for a
 * session being recorded. Each conversion fills the same nine client and broker fields, and
 * MachineName always comes from the local machine rather than the input. Session start times
 * arrive as long values and are turned into DateTime through
 * SessionRecorderAPI.Helper.GetDateTimeFromLong.
 */
using System;
using Horizon.Recording.Common.Types.PipeMessages;
using Horizon.Recording.xAgent.Common.Types;

namespace Horizon.Recording.xAgent.Common.Helpers
{
    class TypeConversion
    {
        /// <summary>
        /// StartTime is stamped with the UTC time of the conversion, not taken from sessionInfo,
        /// and SessionType is left unset here.
        /// </summary>
        public static Horizon.Recording.Common.Types.SessionDetails ConvertActiveSessionDetails(Horizon.Recording.xAgent.Common.Types.BlastSessionInfo sessionInfo)
        {
            Horizon.Recording.Common.Types.SessionDetails returnObject = new Horizon.Recording.Common.Types.SessionDetails()
            {
                StartTime = DateTime.UtcNow
            };

            returnObject.BrokerURL = sessionInfo.Broker_GatewayHost;
            returnObject.ClientIP = sessionInfo.IP_Address;
            returnObject.ClientName = sessionInfo.Machine_Name;
            returnObject.ClientType = sessionInfo.Type;
            returnObject.FarmOrPoolName = sessionInfo.Broker_Farm_ID;
            // This is an exact, case-sensitive comparison, so any other value, including null or
            // "external", gives false.
            returnObject.IsExternal = sessionInfo.Broker_GatewayLocation == "External";
            returnObject.LaunchID = sessionInfo.Launch_ID;
            returnObject.MachineName = Environment.MachineName;
            returnObject.UserName = sessionInfo.Broker_UserName;

            return returnObject;
        }


        public static ActiveSessionDetails ConvertSessionDetails(int SessionID, BlastSessionInfo sessionInfo)
        {
            ActiveSessionDetails returnObject = new ActiveSessionDetails();

            returnObject.BrokerURL = sessionInfo.Broker_GatewayHost;
            returnObject.ClientIP = sessionInfo.IP_Address;
            returnObject.ClientName = sessionInfo.Machine_Name;
            returnObject.ClientType = sessionInfo.Type;
            returnObject.FarmOrPoolName = sessionInfo.Broker_Farm_ID;
            returnObject.IsExternal = sessionInfo.Broker_GatewayLocation == "External";
            returnObject.LaunchID = sessionInfo.Launch_ID;
            returnObject.MachineName = Environment.MachineName;
            returnObject.UserName = sessionInfo.Broker_UserName;

            returnObject.SessionID = SessionID;
            // Only exactly "DESKTOP" maps to Desktop; any other value, including null or
            // "desktop", becomes Application.
            returnObject.SessionType = sessionInfo.Launch_SessionType == "DESKTOP" ?
                Horizon.Recording.Common.Types.SessionType.Desktop :
                Horizon.Recording.Common.Types.SessionType.Application;
            
            returnObject.SessionStartTime = SessionRecorderAPI.Helper.GetDateTimeFromLong(sessionInfo.BlastExtreme_PrimarySession_StartTime, false);

            // These fixed values mark the session as idle; ConvertRecordingSessionDetails sets
            // IsRecording true and the real thread state instead.
            returnObject.IsRecording = false;
            returnObject.ThreadState = "NotRecording";
            

            return returnObject;
        }

        public static ActiveSessionDetails ConvertRecordingSessionDetails(int SessionID, Horizon.Recording.Common.Types.SessionDetails sessionInfo, SessionRecordingThreadState.State state, long StartTime)
        {
            ActiveSessionDetails returnObject = new ActiveSessionDetails();

            returnObject.BrokerURL = sessionInfo.BrokerURL;
            returnObject.ClientIP = sessionInfo.ClientIP;
            returnObject.ClientName = sessionInfo.ClientName;
            returnObject.ClientType = sessionInfo.ClientType;
            returnObject.FarmOrPoolName = sessionInfo.FarmOrPoolName;
            returnObject.IsExternal = sessionInfo.IsExternal;
            returnObject.LaunchID = sessionInfo.LaunchID;
            returnObject.MachineName = Environment.MachineName;
            returnObject.UserName = sessionInfo.UserName;

            returnObject.SessionID = SessionID;
            // ToLocalTime converts the value to local time, so a UTC StartTime stamped by
            // ConvertActiveSessionDetails is shifted by the machine's offset.
            returnObject.RecordingStartTime = sessionInfo.StartTime.ToLocalTime();
            returnObject.SessionType = sessionInfo.SessionType;
            // ThreadState holds the enum member's name as text.
            returnObject.ThreadState = state.ToString();
            returnObject.IsRecording = true;

            // The caller's StartTime is the session's start, kept separate from the recording
            // start set above.
            returnObject.SessionStartTime = SessionRecorderAPI.Helper.GetDateTimeFromLong(StartTime, false);

            return returnObject;
        }
    }
}
