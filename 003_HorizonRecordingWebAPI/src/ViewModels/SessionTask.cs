/*
 * Requests one action, lock, delete or unlock, on a list of session ids that starts empty. The
 * enum values are explicit, so a client sending 2 means Unlock.
 */
using System.Collections.Generic;

namespace Horizon.Recording.WebAPI.ViewModels
{
    public class SessionTask
    {
        public enum TaskType { 
            Lock = 0,
            Delete = 1,
            Unlock = 2
        }

        public TaskType taskType { get; set; }
        public List<int> sessions { get; set; }
        public SessionTask()
        {
            sessions = new List<int>();
        }
    }
}
