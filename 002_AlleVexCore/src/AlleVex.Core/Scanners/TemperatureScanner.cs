/*
 * Collects temperature readings from two sources and merges them: NVIDIA GPUs through the
 * nvidia-smi command-line tool, and ACPI thermal zones through WMI in the root\WMI namespace. Each
 * reading goes through CreateTemperature, which sets the warning and critical flags from
 * per-source thresholds and adds a status text. A failing source contributes no readings instead
 * of raising an error. In the combined list, critical readings come first, then warnings, then the
 * rest ordered by source and sensor name.
 */
using System.Diagnostics;
using System.Globalization;
using System.Management;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class TemperatureScanner
{
    public async Task<IReadOnlyList<TemperatureSnapshot>> ScanAsync()
    {
        var results = new List<TemperatureSnapshot>();

        // The GPU query is awaited before the ACPI scan starts, so the two sources run one after
        // the other.
        results.AddRange(await ScanNvidiaGpuAsync());
        results.AddRange(ScanAcpiThermalZones());

        return results
            .OrderByDescending(t => t.IsCritical)
            .ThenByDescending(t => t.IsWarning)
            .ThenBy(t => t.Source)
            .ThenBy(t => t.SensorName)
            .ToList();
    }

    private static async Task<IReadOnlyList<TemperatureSnapshot>> ScanNvidiaGpuAsync()
    {
        try
        {
            // CSV output with no header and no units makes each line a GPU name, a comma and a
            // whole-degree value such as 62.
            var startInfo = new ProcessStartInfo
            {
                FileName = "nvidia-smi.exe",
                Arguments = "--query-gpu=name,temperature.gpu --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = Process.Start(startInfo);

            if (process is null)
            {
                return [];
            }

            // Both redirected streams are read before waiting for exit, so a full output pipe
            // can't stall the tool while it is waiting to exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            var waitTask = process.WaitForExitAsync();

            // Gives the tool eight seconds. On timeout the process tree is killed and no readings
            // are returned.
            var completed = await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(8)));

            if (completed != waitTask)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }

                return [];
            }

            var output = await outputTask;
            await errorTask;

            var results = new List<TemperatureSnapshot>();
            // A line with fewer than two fields, or with a temperature that doesn't parse, is
            // skipped.
            var lines = output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();

                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var parts = line.Split(',', StringSplitOptions.TrimEntries);

                if (parts.Length < 2)
                {
                    continue;
                }

                var gpuName = parts[0];

                // Invariant culture keeps '.' as the decimal separator whatever the machine's
                // locale is.
                if (!double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var temp))
                {
                    continue;
                }

                results.Add(CreateTemperature(
                    source: "NVIDIA",
                    sensorName: gpuName,
                    temp: temp,
                    warningAt: 80,
                    criticalAt: 88));
            }

            return results;
        }
        catch
        {
            // Process.Start throws when nvidia-smi can't be found or started. Control lands here
            // and an empty list is returned.
            return [];
        }
    }

    private static IReadOnlyList<TemperatureSnapshot> ScanAcpiThermalZones()
    {
        var results = new List<TemperatureSnapshot>();

        try
        {
            const string query =
                "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature";

            // MSAcpi_ThermalZoneTemperature lives in root\WMI, not the default namespace, so the
            // namespace is passed explicitly.
            using var searcher = new ManagementObjectSearcher(@"root\WMI", query);
            using var zones = searcher.Get();

            // Each ManagementObject is disposed after use, and so is the collection.
            foreach (ManagementObject item in zones)
            using (item)
            {
                var sensorName = item["InstanceName"]?.ToString() ?? "ACPI Thermal Zone";
                var rawValue = item["CurrentTemperature"];

                if (rawValue is null)
                {
                    continue;
                }

                // The raw value is in tenths of a kelvin. For example, 3232 becomes 323.2 K, which
                // is about 50.05 °C before rounding to one decimal.
                var tempKelvinTenths = Convert.ToDouble(rawValue, CultureInfo.InvariantCulture);
                var tempCelsius = Math.Round((tempKelvinTenths / 10.0) - 273.15, 1);

                // Readings below -20 °C or above 130 °C are dropped.
                if (tempCelsius < -20 || tempCelsius > 130)
                {
                    continue;
                }

                results.Add(CreateTemperature(
                    source: "ACPI",
                    sensorName: sensorName,
                    temp: tempCelsius,
                    warningAt: 80,
                    criticalAt: 95));
            }
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// isWarning is true whenever temp reaches warningAt, so with the thresholds used here a
    /// critical reading also has IsWarning set. For example, 90 on NVIDIA (80/88) is both. The
    /// status text checks critical first.
    /// </summary>
    private static TemperatureSnapshot CreateTemperature(
        string source,
        string sensorName,
        double temp,
        double warningAt,
        double criticalAt)
    {
        var isCritical = temp >= criticalAt;
        var isWarning = temp >= warningAt;

        var statusText = isCritical
            ? "Critical temperature range."
            : isWarning
                ? "High temperature range."
                : "Temperature looks normal.";

        return new TemperatureSnapshot
        {
            Source = source,
            SensorName = sensorName,
            TemperatureCelsius = temp,
            IsWarning = isWarning,
            IsCritical = isCritical,
            StatusText = statusText
        };
    }
}
