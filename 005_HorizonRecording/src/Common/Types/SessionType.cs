namespace Horizon.Recording.Common.Types
{
    /// <summary>Same numbering as the server's stored DB.SessionType.</summary>
    public enum SessionType
    {
        Desktop,
        Application
    }
}
