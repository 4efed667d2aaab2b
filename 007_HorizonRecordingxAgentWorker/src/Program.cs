/*
 * Starts the worker process in one of two modes chosen by the command line. A fixed directory is
 * first added to PATH. Then either an interactive registration runs, or a systemd-aware generic
 * host runs Worker as a hosted service until shutdown, after which NLog is flushed.
 */
using Horizon.Recording.xAgent.Common.Helpers;
using Microsoft.Extensions.Hosting;

namespace Horizon.Recording.xAgent.Worker
{
    public class Program
    {
        private static bool IsRegistrationCalled(String[] args)
        {
            // Case-insensitive prefix match, so "-Register" or "-registerNow" also selects the
            // registration mode.
            return args.ToList().Where<string>(x => x.ToLower().StartsWith("-register")).Count() > 0;
        }

        public static void Main(string[] args)
        {
            xDirectoryHelpers.AddPathToPathVariable(@"/lib/renvivan/viewagent/blast");

            NLog.LogManager.GetCurrentClassLogger().Info("Building Worker Host");

            if (IsRegistrationCalled(args))
            {
                Registration reg = new Registration();
                reg.DoRegistration(args);
            }
            else
            {
                IHost host = Host.CreateDefaultBuilder(args).UseSystemd().ConfigureServices(services =>
                {
                    services.AddHostedService<Worker>();
                }).Build();

                NLog.LogManager.GetCurrentClassLogger().Info("Running Worker Host");
                host.Run();
                NLog.LogManager.GetCurrentClassLogger().Info("Stopping Worker Host");
                NLog.LogManager.Shutdown();
            }
        }
    }
}
