/*
 * Runs the monitor as a Windows service that passes start, stop and shutdown to one worker and
 * disposes that worker with the service. Each handler logs exceptions and does not rethrow them,
 * so a failed start leaves the service running.
 */
using System;
using System.IO;
using System.ServiceProcess;

namespace AlleVex.MonitorService;

public sealed class MonitorWindowsService : ServiceBase
{
    private readonly MonitorWorker _worker =
        new MonitorWorker();

    public MonitorWindowsService()
    {
        ServiceName =
            Program.ServiceName;

        CanStop = true;
        CanShutdown = true;
        CanPauseAndContinue = false;
        // Turns off the automatic event-log entries for start and stop, so these events are
        // recorded only through SafeLog.
        AutoLog = false;
    }

    protected override void OnStart(string[] args)
    {
        try
        {
            // Asks the service controller for 20 more seconds so that a slow worker start is not
            // treated as a hung start.
            RequestAdditionalTime(
                TimeSpan.FromSeconds(20));

            Program.SafeLog("OnStart entered.");

            _worker.Start();

            Program.SafeLog("OnStart completed.");
        }
        catch (Exception error)
        {
            Program.SafeLog(
                "OnStart failed but service will stay alive so UI can read logs: " +
                error);

            // Also writes the failure to last-error.txt, and ignores any error from that write.
            try
            {
                Directory.CreateDirectory(
                    ServicePaths.MonitoringFolder);

                File.WriteAllText(
                    Path.Combine(
                        ServicePaths.MonitoringFolder,
                        "last-error.txt"),
                    "OnStart failed: " + error);
            }
            catch
            {
            }
        }
    }
    protected override void OnStop()
    {
        try
        {
            Program.SafeLog("OnStop entered.");

            _worker.Stop();

            Program.SafeLog("OnStop completed.");
        }
        catch (Exception error)
        {
            Program.SafeLog(
                "OnStop failed: " + error);
        }
    }

    protected override void OnShutdown()
    {
        try
        {
            // On system shutdown the worker is only marked as cleanly shut down and is not sent
            // through Stop.
            _worker.MarkCleanShutdown();
        }
        catch (Exception error)
        {
            Program.SafeLog(
                "OnShutdown failed: " + error);
        }

        base.OnShutdown();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _worker.Dispose();
        }

        base.Dispose(disposing);
    }
}
