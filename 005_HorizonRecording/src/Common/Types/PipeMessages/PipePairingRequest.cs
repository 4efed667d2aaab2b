namespace Horizon.Recording.Common.Types.PipeMessages
{
    public class PipePairingRequest
    {
        public string RemoteURL { get; set; }
        public bool isTemplate { get; set; }
        public string userName { get; set; }
        public string password { get; set; }
    }
}
