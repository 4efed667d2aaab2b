namespace Horizon.Recording.Common.Types
{
    /// <summary>A machine's registration as the agent keeps it and sends it back to the server.</summary>
    public class RegisteredMachine
    {
        public string Name { get; set; }
        public bool IsTemplate { get; set; }
        public string RefreshToken { get; set; }
    }
}
