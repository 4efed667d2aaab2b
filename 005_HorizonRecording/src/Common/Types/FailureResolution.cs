namespace Horizon.Recording.Common.Types
{
    /// <summary>
    /// What the agent should do with an update the server refused. Sent as a number, so the order
    /// is part of the wire contract between agent and server.
    /// </summary>
    public enum FailureResolution
    {
        None,
        Continue,
        Abort,
        DrainQueue,
        Complete,
        InvalidData,
        error_recordingFinished
    }
}
