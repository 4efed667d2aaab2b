namespace Horizon.Recording.Common.Types
{
    /// <summary>
    /// The server's answer to an agent update; on failure FailureResolution tells the agent what
    /// to do with the queued update.
    /// </summary>
    public class UpdateResponse
    {
        public bool Result { get; set; }
        public FailureResolution FailureResolution { get; set; }
        /// <summary>The ID the server gave the session, segment or recording; -1 when there is none.</summary>
        public int ItemID { get; set; }
    }
}
