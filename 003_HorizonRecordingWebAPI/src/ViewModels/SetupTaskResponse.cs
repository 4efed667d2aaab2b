/*
 * Reports a setup run: the overall result, whether a restart is needed, separate outcomes for
 * storage, database, cluster key and ports, and the port to redirect to.
 */
namespace Horizon.Recording.WebAPI.ViewModels
{
    public class SetupTaskResponse
    {
        public bool Result { get; set; }
        public bool RequiresRestart { get; set; }
        public ActionResponse StorageAction { get; set; }
        public ActionResponse DatabaseAction { get; set; }
        public ActionResponse ClusterKeyAction { get; set; }
        public ActionResponse PortAction { get; set; }
        public int RedirectPort { get; set; }
    }
}
