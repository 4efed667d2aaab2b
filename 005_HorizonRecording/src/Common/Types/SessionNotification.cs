namespace Horizon.Recording.Common.Types
{
    public enum SessionNotification
    {
        Discovered,
        Finished,
        Failed
    }
}
