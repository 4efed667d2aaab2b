namespace Horizon.Recording.Common.Types
{
    public enum SegmentNotification
    {
        Start,
        End
    }
}
