namespace Horizon.Recording.Common.Types
{
    public class RenameMachine
    {
        public string Name { get; set; }
        public string NewName { get; set; }
        public string RefreshToken { get; set; }
    }
}
