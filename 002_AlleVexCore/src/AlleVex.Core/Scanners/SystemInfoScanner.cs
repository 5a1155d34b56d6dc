/*
 * Builds a one-off description of the machine. Machine and user names come from Environment; OS,
 * CPU, GPU and total RAM come from WMI; uptime comes from the system tick count. Each WMI lookup
 * catches its own errors and falls back to "Unknown" or 0, so one failing query doesn't stop the
 * other fields from being filled. GetOperatingSystem relies on that "Unknown" value from
 * GetFirstWmiValue to decide when to fall back.
 */
using System.Management;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class SystemInfoScanner
{
    /// <summary>
    /// All work is synchronous, and the returned task is already complete.
    /// </summary>
    public Task<SystemSnapshot> ScanAsync()
    {
        var snapshot = new SystemSnapshot
        {
            MachineName = Environment.MachineName,
            UserName = Environment.UserName,
            OperatingSystem = GetOperatingSystem(),
            CpuName = GetFirstWmiValue("Win32_Processor", "Name"),
            GpuName = GetGpuName(),
            TotalRamGb = GetTotalRamGb(),
            Uptime = GetUptime()
        };

        return Task.FromResult(snapshot);
    }

    private static string GetOperatingSystem()
    {
        var caption = GetFirstWmiValue("Win32_OperatingSystem", "Caption");
        var version = GetFirstWmiValue("Win32_OperatingSystem", "Version");

        // "Unknown" is the failure value from GetFirstWmiValue. When only the version is missing,
        // the caption is returned alone. When the caption is missing, the runtime's OSVersion
        // string is used instead.
        if (string.IsNullOrWhiteSpace(caption) || caption == "Unknown")
        {
            return Environment.OSVersion.ToString();
        }

        return string.IsNullOrWhiteSpace(version) || version == "Unknown"
            ? caption
            : $"{caption} ({version})";
    }

    private static double GetTotalRamGb()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");

            foreach (ManagementObject item in searcher.Get())
            {
                if (ulong.TryParse(item["TotalPhysicalMemory"]?.ToString(), out var bytes))
                {
                    // Converts bytes to GiB, rounded to two decimals, so 17179869184 bytes gives
                    // 16. Only the first row with a parsable value is used.
                    return Math.Round(bytes / 1024d / 1024d / 1024d, 2);
                }
            }
        }
        catch
        {
        }

        return 0;
    }

    private static TimeSpan GetUptime()
    {
        // TickCount64 counts milliseconds since the system started and doesn't wrap the way the
        // 32-bit TickCount does.
        return TimeSpan.FromMilliseconds(Environment.TickCount64);
    }

    /// <summary>
    /// Returns the first adapter whose name contains none of the virtual keywords. If every adapter
    /// looks virtual, it returns the last non-empty name seen. With no adapters, or on an error, it
    /// returns "Unknown".
    /// </summary>
    private static string GetGpuName()
    {
        try
        {
            const string query = "SELECT Name FROM Win32_VideoController";

            using var searcher = new ManagementObjectSearcher(query);

            var virtualGpuKeywords = new[]
            {
                "virtual",
                "remote",
                "basic render",
                "basic display",
                "meta virtual",
                "parsec",
                "mirage",
                "indirect display"
            };

            var lastValue = "Unknown";

            foreach (ManagementObject item in searcher.Get())
            {
                var name = item["Name"]?.ToString();

                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                name = name.Trim();
                lastValue = name;

                var lowerName = name.ToLowerInvariant();

                var isVirtualGpu = virtualGpuKeywords.Any(keyword =>
                    lowerName.Contains(keyword));

                if (!isVirtualGpu)
                {
                    return name;
                }
            }

            return lastValue;
        }
        catch
        {
        }

        return "Unknown";
    }

    private static string GetFirstWmiValue(string className, string propertyName)
    {
        try
        {
            // className and propertyName go straight into the query text. The callers in this
            // class pass fixed literals.
            var query = $"SELECT {propertyName} FROM {className}";

            using var searcher = new ManagementObjectSearcher(query);

            foreach (ManagementObject item in searcher.Get())
            {
                var value = item[propertyName]?.ToString();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }
            }
        }
        catch
        {
        }

        return "Unknown";
    }
}
