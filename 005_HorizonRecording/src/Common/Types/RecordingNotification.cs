namespace Horizon.Recording.Common.Types
{
    public enum RecordingNotification
    {
        Switch,
        NewData,
        End,
        RecordingInProgress,
        RecordingComplete
    }
}
