namespace Horizon.Recording.Common.Types.PipeMessages
{
    /// <summary>The pipe actions. Sent as a number, so the order is part of the wire contract.</summary>
    public enum RequestType
    {
        GetInfo,
        StartHorizonRecording,
        StopHorizonRecording,
        GetSessions,
        GetConnectorStatistics,
        GetQueues,
        TestEndpoints,
        AddThumbprint,
        GetUntrustedPrints,
        SetPairing,
        RepairPairing,
        GetConfigPath
    }
}
