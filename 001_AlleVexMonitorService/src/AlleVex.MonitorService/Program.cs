/*
 * Entry point for the monitor. By its arguments it installs or uninstalls the service, runs the
 * worker in the console until Enter is pressed, or hands control to the Windows service host. Each
 * start is logged to service-entry.log under the common application-data folder.
 */
using System.ServiceProcess;

namespace AlleVex.MonitorService;

internal static class Program
{
    public const string ServiceName = "AlleVex.MonitorService";
    public const string LegacyServiceName = "DordeRel.MonitorService";
    public const string DisplayName = "AlleVex Background Monitor";

    public static int Main(string[] args)
    {
        try
        {
            // Makes relative paths resolve against the executable's folder rather than the folder
            // the process was launched from.
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            SafeLog($"Entry. Args=[{string.Join(" ", args)}], UserInteractive={Environment.UserInteractive}, PID={Environment.ProcessId}, Base={AppContext.BaseDirectory}, EXE={Environment.ProcessPath}");

            // Flags are matched case-insensitively and checked in the order install, uninstall,
            // console, so "--install --console" only installs.
            if (args.Any(a => a.Equals("--install", StringComparison.OrdinalIgnoreCase)))
            {
                return ServiceInstaller.Install();
            }

            if (args.Any(a => a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase)))
            {
                return ServiceInstaller.Uninstall();
            }

            if (args.Any(a => a.Equals("--console", StringComparison.OrdinalIgnoreCase)) ||
                args.Any(a => a.Equals("--debug-start", StringComparison.OrdinalIgnoreCase)))
            {
                // After the explicit Stop, Dispose calls Stop again, and that call returns early.
                using var worker = new MonitorWorker();
                worker.Start();

                Console.WriteLine("AlleVex monitor running in console/debug mode. Press Enter to stop.");
                Console.ReadLine();

                worker.Stop();
                return 0;
            }

            SafeLog("Calling ServiceBase.Run...");
            ServiceBase.Run(new MonitorWindowsService());
            SafeLog("ServiceBase.Run returned.");
            return 0;
        }
        catch (Exception ex)
        {
            // Any exception that escapes ends the process with exit code 1.
            SafeLog("Fatal Program.Main exception: " + ex);
            return 1;
        }
    }

    /// <summary>
    /// Write failures are ignored, so logging can never end the process.
    /// </summary>
    public static void SafeLog(string message)
    {
        try
        {
            var path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AlleVex"), "ServiceLogs");
            Directory.CreateDirectory(path);
            File.AppendAllText(Path.Combine(path, "service-entry.log"), $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
