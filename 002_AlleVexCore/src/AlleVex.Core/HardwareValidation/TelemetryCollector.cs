/*
 * Builds one snapshot of machine health for each ReadAsync call: memory from kernel32, battery
 * state, CPU load and problem devices through WMI, free space on the storage drive, System event
 * log entries, hardware sensors from the LibreHardwareMonitor or OpenHardwareMonitor WMI
 * namespaces, and a thread wake-up latency. Each measurement goes through a local helper that
 * records its provider on success, and on failure adds it to the unavailable list and any
 * exception text to the errors. Event counts, missing disks and new problem devices are
 * differences from static baselines set when the type is first initialized. ReadAsync does its
 * work synchronously and returns a completed task.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.InteropServices;

namespace AlleVex.Core.HardwareValidation;

// Reads safety telemetry from documented providers only. A measurement without a provider stays null,
// is listed in UnavailableMeasurements and its reason goes into Error; reading never throws.
public sealed class TelemetryCollector : IDisposable
{
    // One worker process runs one test, so "new" events, missing disks and missing devices count from the process start.
    private static readonly DateTime Started = DateTime.Now;
    /// <summary>
    /// If drive enumeration fails this baseline is 0, and MissingDiskCount can then only be 0,
    /// because Math.Max(0, 0 - n) is 0.
    /// </summary>
    private static readonly int FixedDrivesAtStart = CountFixedDrives();
    /// <summary>
    /// Null when the WMI query fails at startup; MissingDeviceCount then stays null for every later
    /// snapshot in this process.
    /// </summary>
    private static readonly int? ProblemDevicesAtStart = CountProblemDevices();

    /// <summary>
    /// Sequential layout keeps the fields in the order kernel32 expects; Length must hold the
    /// struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx { public uint Length, MemoryLoad; public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual; }

    /// <summary>
    /// Four single-byte fields followed by two ints, in the order GetSystemPowerStatus fills them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus { public byte AcLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; public int BatteryLifeTime, BatteryFullLifeTime; }

    /// <summary>
    /// SetLastError lets Marshal.GetLastPInvokeError report why GlobalMemoryStatusEx failed.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    public Task<HardwareTelemetrySnapshot> ReadAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var providers = new Dictionary<string, string>();
        var unavailable = new List<string>();
        var errors = new List<string>();
        // The struct constraint makes null mean "no value". Both a null result and an exception
        // mark the measurement unavailable; only an exception adds text to errors, cut to the
        // first line of its message.
        T? Read<T>(string measurement, string provider, Func<T?> read) where T : struct
        {
            try
            {
                var value = read();
                if (value.HasValue) { providers[measurement] = provider; return value; }
            }
            catch (Exception ex) { errors.Add($"{measurement}: {FirstLine(ex)}"); }
            unavailable.Add(measurement);
            return null;
        }

        // Memory always yields figures thanks to the GC fallback, so RAM is never unavailable;
        // only the commit reserve is reported missing, with the GlobalMemoryStatusEx error as its
        // reason.
        var memory = ReadSystemMemory();
        providers["RAM"] = memory.Provider;
        if (memory.CommitAvailableGb is null) { unavailable.Add("Commit reserve"); errors.Add($"Commit reserve: {memory.Error}"); }
        var power = Read("Battery", "GetSystemPowerStatus", () => GetSystemPowerStatus(out var status) ? status : (SystemPowerStatus?)null);
        var events = Read("Hardware events", "Windows Event Log", ReadEvents);
        // CountProblemDevices catches its own exceptions and adds its message to errors; its null
        // result also lands in unavailable. A repeated message is removed by the Distinct on
        // errors at the end.
        int? problemDevices = Read("PnP devices", "PnP inventory", () => CountProblemDevices(errors));
        // Free space of the drive holding HardwareValidationStorageService.Root, in GiB; for a
        // root under "D:\" that is drive D.
        var diskFree = Read("Disk free", "DriveInfo", () => (double?)Gb(new DriveInfo(Path.GetPathRoot(HardwareValidationStorageService.Root)!).AvailableFreeSpace));
        var cpuUsage = Read("CPU usage", "Win32_PerfFormattedData_PerfOS_Processor", ReadCpuUsage);
        Dictionary<string, double>? sensors = null;
        // A sensor failure marks nothing unavailable by itself; Sensor below does that for each
        // measurement that finds no value.
        try { sensors = ReadSensors(); }
        catch (Exception ex) { errors.Add($"Hardware sensors: {FirstLine(ex)}"); }
        // Takes the sensor entry when one exists. Otherwise it uses the fallback through Read, or,
        // with no fallback, a Read that always yields null, so the measurement lands in
        // unavailable with no error text. Example: no sensor namespace and ACPI reports 30.05
        // gives a CPU temperature of 30.05 attributed to MSAcpi_ThermalZoneTemperature.
        double? Sensor(string measurement, string key, Func<double?>? fallback = null, string fallbackProvider = "")
        {
            if (sensors?.TryGetValue(key, out var value) == true) { providers[measurement] = "LibreHardwareMonitor/OpenHardwareMonitor WMI"; return value; }
            return fallback is null ? Read<double>(measurement, "", () => null) : Read(measurement, fallbackProvider, fallback);
        }
        // A sleeping thread's wake-up delay: how long the OS keeps a ready thread waiting (thread-pool queueing is not counted).
        var latency = Stopwatch.StartNew();
        Thread.Sleep(1);
        latency.Stop();
        providers["System latency"] = "Stopwatch thread wake-up";
        // These three have no provider in this collector, so every snapshot lists them as
        // unavailable.
        unavailable.AddRange(["Throttling", "Performance drop", "Clock instability"]);
        var hasBattery = power is { } p && (p.BatteryFlag & 128) == 0 && p.BatteryFlag != 255;

        // IsOnBattery is true or false only when a battery is present, false when power status was
        // read but no battery is indicated, and null when the power read failed. A
        // BatteryLifePercent above 100 becomes null. MissingDeviceCount example: 3 problem devices
        // at start and 5 now gives 2, while 2 now gives 0 through Math.Max.
        return Task.FromResult(new HardwareTelemetrySnapshot
        {
            Timestamp = DateTime.Now,
            CpuUsagePercent = cpuUsage,
            CpuTemperatureC = Sensor("CPU temperature", "cpu/Temperature", ReadAcpiTemperature, "MSAcpi_ThermalZoneTemperature"),
            CpuClockMhz = Sensor("Clock", "cpu/Clock"),
            GpuUsagePercent = Sensor("GPU usage", "gpu/Load"),
            GpuTemperatureC = Sensor("GPU temperature", "gpu/Temperature"),
            GpuHotspotC = Sensor("GPU hotspot", "gpu/Hot Spot"),
            GpuMemoryJunctionC = Sensor("VRAM temperature", "gpu/Memory Junction"),
            GpuClockMhz = Sensor("GPU clock", "gpu/Clock"),
            NvmeTemperatureC = Sensor("NVMe temperature", "nvme/Temperature"),
            MinimumFanRpm = Sensor("Fan", "fan/Fan"),
            SystemRamAvailableGb = memory.AvailableGb,
            SystemRamUsedGb = memory.UsedGb,
            CommitAvailableGb = memory.CommitAvailableGb,
            DiskFreeGb = diskFree,
            SystemLatencyMs = latency.Elapsed.TotalMilliseconds,
            IsOnBattery = hasBattery ? power!.Value.AcLineStatus == 0 : power is null ? null : false,
            BatteryPercent = hasBattery && power!.Value.BatteryLifePercent <= 100 ? power.Value.BatteryLifePercent : null,
            NewWheaCorrectedEvents = events?.Corrected,
            NewWheaUncorrectedEvents = events?.Uncorrected,
            NewWheaFatalEvents = events?.Fatal,
            NewWheaEvents = events is { } e ? e.Corrected + e.Uncorrected + e.Fatal : null,
            NewDisplayResets = events?.DisplayResets,
            NewStorageWarnings = events?.StorageWarnings,
            NewControllerResets = events?.ControllerResets,
            MissingDiskCount = Math.Max(0, FixedDrivesAtStart - CountFixedDrives()),
            MissingDeviceCount = problemDevices is { } now && ProblemDevicesAtStart is { } before ? Math.Max(0, now - before) : null,
            Providers = providers,
            UnavailableMeasurements = unavailable.Distinct().ToList(),
            Error = string.Join(" ", errors.Distinct())
        });
    }

    /// <summary>
    /// Nothing is held between calls; every WMI searcher and event reader is disposed where it is
    /// used.
    /// </summary>
    public void Dispose() { }

    /// <summary>
    /// All amounts are in GiB; the commit figures are null when the GC fallback supplied the
    /// memory.
    /// </summary>
    internal sealed record SystemMemory(double AvailableGb, double UsedGb, double? CommitAvailableGb, double? CommitLimitGb, string Provider, string Error);

    // Physical memory and commit from GlobalMemoryStatusEx; where it is missing, the portable GC view of the physical memory load.
    internal static SystemMemory ReadSystemMemory()
    {
        var error = "";
        try
        {
            // GlobalMemoryStatusEx requires Length to equal the struct size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            // Used is total minus available: 16 GiB total with 6 GiB available gives 10 GiB used.
            // The commit figures come from the page-file fields.
            if (GlobalMemoryStatusEx(ref status))
                return new(Gb(status.AvailPhys), Gb(status.TotalPhys - status.AvailPhys), Gb(status.AvailPageFile), Gb(status.TotalPageFile), "GlobalMemoryStatusEx", "");
            // The error travels back with the fallback figures so the caller can explain the
            // missing commit reserve.
            error = $"GlobalMemoryStatusEx failed with error {Marshal.GetLastPInvokeError()}.";
        }
        catch (Exception ex) { error = FirstLine(ex); }
        // The GC records the memory load at each collection; before the first one it reads zero.
        if (GC.GetGCMemoryInfo().MemoryLoadBytes == 0) GC.Collect(0);
        var info = GC.GetGCMemoryInfo();
        // Available is the GC's total available memory minus the load: 16 GiB total with a 10 GiB
        // load gives 6 GiB available.
        return new(Gb(info.TotalAvailableMemoryBytes - info.MemoryLoadBytes), Gb(info.MemoryLoadBytes), null, null, "GC memory info", error);
    }

    /// <summary>
    /// Keeps each error to one line, since the snapshot's Error joins all of them with spaces.
    /// </summary>
    private static string FirstLine(Exception ex) => ex.Message.Split('\n')[0].Trim();
    /// <summary>
    /// 1073741824 is 2^30 bytes per GiB; the ulong overload serves the kernel32 fields, the long
    /// one DriveInfo and GC figures.
    /// </summary>
    private static double Gb(ulong bytes) => bytes / 1073741824d;
    private static double Gb(long bytes) => bytes / 1073741824d;

    /// <summary>
    /// Counts only fixed drives that are ready, so a drive that stops being ready counts as
    /// missing: a baseline of 2 and 1 now gives MissingDiskCount 1. Any failure returns 0.
    /// </summary>
    private static int CountFixedDrives()
    {
        try { return DriveInfo.GetDrives().Count(d => d.IsReady && d.DriveType == DriveType.Fixed); }
        catch { return 0; }
    }

    /// <summary>
    /// A problem device is any PnP entity with a nonzero ConfigManagerErrorCode. The static
    /// baseline calls this without an errors list, so a failure there adds no message.
    /// </summary>
    private static int? CountProblemDevices(List<string>? errors = null)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            using var collection = searcher.Get();
            return collection.Count;
        }
        catch (Exception ex) { errors?.Add($"PnP devices: {FirstLine(ex)}"); return null; }
    }

    /// <summary>
    /// Reads the _Total row of the formatted processor counters; with no row FirstOrDefault gives
    /// null and CPU usage becomes unavailable.
    /// </summary>
    private static double? ReadCpuUsage()
    {
        using var searcher = new ManagementObjectSearcher("SELECT PercentProcessorTime FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'");
        using var collection = searcher.Get();
        return collection.Cast<ManagementObject>().Select(o => (double?)Convert.ToDouble(o["PercentProcessorTime"])).FirstOrDefault();
    }

    /// <summary>
    /// CurrentTemperature is in tenths of a kelvin: 3032 becomes 303.2 K, minus 273.15, so 30.05
    /// °C. Only values strictly between 0 and 150 are kept, the hottest zone wins, and none left
    /// gives null.
    /// </summary>
    private static double? ReadAcpiTemperature()
    {
        using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
        using var collection = searcher.Get();
        var values = collection.Cast<ManagementObject>().Select(o => Convert.ToDouble(o["CurrentTemperature"]) / 10 - 273.15).Where(v => v is > 0 and < 150).ToList();
        return values.Count == 0 ? null : values.Max();
    }

    // Keys are "<hardware>/<sensor>": the hottest temperature, the highest load or clock, the slowest spinning fan.
    private static Dictionary<string, double>? ReadSensors()
    {
        ManagementException? failure = null;
        // LibreHardwareMonitor's namespace is tried before OpenHardwareMonitor's; the first that
        // yields at least one recognised sensor wins. If neither yields any and either threw a
        // ManagementException, the last such exception is rethrown; if none threw, the result is
        // null.
        foreach (var scope in new[] { @"root\LibreHardwareMonitor", @"root\OpenHardwareMonitor" })
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(scope, "SELECT Identifier,Name,SensorType,Value FROM Sensor");
                using var collection = searcher.Get();
                var values = new Dictionary<string, double>();
                foreach (ManagementObject sensor in collection)
                {
                    var id = sensor["Identifier"]?.ToString() ?? ""; var name = sensor["Name"]?.ToString() ?? ""; var type = sensor["SensorType"]?.ToString() ?? "";
                    // A missing value counts as 0, so a fan without a reading is dropped by the
                    // value > 0 test below.
                    var value = Convert.ToDouble(sensor["Value"] ?? 0d);
                    var device = id.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? ""; // "/amdcpu/0/...", "/gpu-nvidia/0/...", "/nvme/0/..."
                    // The first of gpu, cpu, nvme found in the device segment wins: "gpu-nvidia"
                    // maps to gpu, "amdcpu" to cpu, and a segment with none of them is dropped
                    // unless the sensor is a fan.
                    var hardware = new[] { "gpu", "cpu", "nvme" }.FirstOrDefault(h => device.Contains(h, StringComparison.OrdinalIgnoreCase)) ?? "";
                    // Example: Identifier "/gpu-nvidia/0/temperature/2", Name "GPU Hot Spot", type
                    // Temperature gives "gpu/Hot Spot". Fans use one key whatever the hardware,
                    // and a fan at 0 rpm is ignored.
                    var key = type == "Fan" ? (value > 0 ? "fan/Fan" : "")
                        : hardware == "gpu" && name.Contains("Hot Spot", StringComparison.OrdinalIgnoreCase) ? "gpu/Hot Spot"
                        : hardware == "gpu" && name.Contains("Memory Junction", StringComparison.OrdinalIgnoreCase) ? "gpu/Memory Junction"
                        : hardware.Length > 0 && type is "Temperature" or "Load" or "Clock" ? $"{hardware}/{type}" : "";
                    if (key.Length == 0) continue;
                    // Fans keep the lowest reading, everything else the highest: CPU temperatures
                    // of 60 and 72 give 72, fans at 900 and 1200 rpm give 900.
                    values[key] = !values.TryGetValue(key, out var previous) ? value : key == "fan/Fan" ? Math.Min(previous, value) : Math.Max(previous, value);
                }
                if (values.Count > 0) return values;
            }
            catch (ManagementException ex) { failure = ex; }
        }
        return failure is null ? null : throw failure;
    }

    private static EventCounts? ReadEvents()
    {
        var counts = new EventCounts();
        // Only critical, error and warning entries (levels 1 to 3) of the System log since
        // Started, given as a UTC round-trip timestamp.
        var query = new EventLogQuery("System", PathType.LogName, $"*[System[TimeCreated[@SystemTime >= '{Started.ToUniversalTime():o}'] and (Level=1 or Level=2 or Level=3)]]");
        using var reader = new EventLogReader(query);
        for (var record = reader.ReadEvent(); record is not null; record = reader.ReadEvent())
        {
            // Each record is disposed as soon as it has been classified.
            using (record)
            {
                var provider = record.ProviderName ?? "";
                // Checked in order: a WHEA provider first, then display events (Id 4101 or a
                // provider name with Display or DxgKrnl), then storage providers. An event
                // matching none is not counted. Within WHEA, level 3 counts as corrected, Id 18 as
                // fatal and anything else as uncorrected.
                if (provider.Contains("WHEA", StringComparison.OrdinalIgnoreCase))
                {
                    if (record.Level == 3) counts.Corrected++;
                    else if (record.Id == 18) counts.Fatal++;
                    else counts.Uncorrected++;
                }
                else if (record.Id == 4101 || provider.Contains("Display", StringComparison.OrdinalIgnoreCase) || provider.Contains("DxgKrnl", StringComparison.OrdinalIgnoreCase)) counts.DisplayResets++;
                else if (provider.Contains("stor", StringComparison.OrdinalIgnoreCase) || provider.Contains("nvme", StringComparison.OrdinalIgnoreCase) || provider.Contains("disk", StringComparison.OrdinalIgnoreCase))
                {
                    // Among storage-provider events, Id 129 counts as a controller reset and every
                    // other one as a storage warning.
                    if (record.Id == 129) counts.ControllerResets++;
                    else counts.StorageWarnings++;
                }
            }
        }
        return counts;
    }

    /// <summary>
    /// A value type: ReadEvents increments its local copy and returns it whole.
    /// </summary>
    private struct EventCounts { public int Corrected, Uncorrected, Fatal, DisplayResets, StorageWarnings, ControllerResets; }
}
