/*
 * Pairs a machine id with the outcome of the task run on it.
 */
namespace Horizon.Recording.WebAPI.ViewModels
{
    public class MachineTaskResponse
    {
        public ActionResponse result { get; set; }
        public int id { get; set; }
    }
}
