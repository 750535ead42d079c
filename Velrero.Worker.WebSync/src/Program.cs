/*
 * Starts the sync service either in a console or under the Windows service control manager, chosen
 * by command-line flags and whether the session is interactive.
 */
using System.ServiceProcess;

namespace Velrero.Worker.WebSync;

internal static class Program
{
    private static void Main(string[] args)
    {
        bool consoleMode = args.Any(arg => string.Equals(arg, "--console", StringComparison.OrdinalIgnoreCase));
        bool serviceMode = args.Any(arg => string.Equals(arg, "--service", StringComparison.OrdinalIgnoreCase));
        // --console wins over --service; with neither flag, an interactive session runs in the
        // console.
        bool runInConsole = consoleMode || (!serviceMode && Environment.UserInteractive);

        if (runInConsole)
        {
            using WebSyncWindowsService service = new WebSyncWindowsService();
            service.RunConsole();
            return;
        }

        ServiceBase.Run(new WebSyncWindowsService());
    }
}
