/*
 * Carries a storage path with its test outcome and any failure reason.
 */
namespace Horizon.Recording.WebAPI.ViewModels
{
    public class TestStorage
    {
        public string StoragePath { get; set; }
        public bool result { get; set; }
        public string failureReason { get; set; }
    }
}
