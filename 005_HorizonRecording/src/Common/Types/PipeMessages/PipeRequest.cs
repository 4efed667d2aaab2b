namespace Horizon.Recording.Common.Types.PipeMessages
{
    /// <summary>One request line sent to the agent's named pipe.</summary>
    public class PipeRequest
    {
        public RequestType Action { get; set; }
        public int SessionID { get; set; }
        /// <summary>The action's argument: a thumbprint string or a PipePairingRequest.</summary>
        public object RequestObject { get; set; }
    }
}
