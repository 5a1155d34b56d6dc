using AlleVex.Core.Services;

namespace AlleVex.MonitorService;

// The service's folders, taken from MonitoringModeService so that the service, Core and the app agree.
public static class ServicePaths
{
    public static string BaseFolder => MonitoringModeService.GetBaseFolder();
    public static string MonitoringFolder => MonitoringModeService.GetMonitoringFolder();
    public static string LogFolder => Path.Combine(BaseFolder, "ServiceLogs");
    public static string IncidentFolder => MonitoringModeService.GetIncidentFolder();
}
