/*
 * Requests one action, delete or reset, on a list of machine ids, which starts empty so callers
 * can add without a null check.
 */
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class MachineTask
    {
        public enum TaskType
        {
            Delete = 0,
            Reset = 1
        }

        public TaskType taskType { get; set; }
        public List<int> machines { get; set; }

        public MachineTask()
        {
            machines = new List<int>();
        }
    }
}
