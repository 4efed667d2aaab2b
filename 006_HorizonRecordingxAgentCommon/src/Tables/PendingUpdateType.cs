/*
 * Lists the three kinds of pending update: session, segment and recording.
 */
namespace Horizon.Recording.xAgent.Common.Tables
{
    public enum PendingUpdateType
    {
        Session,
        Segment,
        Recording
    }
}
