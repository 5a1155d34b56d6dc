/*
 * Gathers a read-only Windows health inventory into a dictionary of strings under fixed keys. It
 * counts WMI objects, recent event-log entries and crash-report files, and records whether a full
 * memory dump exists. It also records an ETW session row count and performance counter
 * availability. Each probe catches its own exceptions, writing a sentinel ("Unavailable" or -1)
 * and appending a note to the caller's list, so one failed source does not stop the rest.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;

namespace AlleVex.Core.HardwareValidation;

/// <summary>Read-only WMI/CIM, Event Log, file metadata and ETW inventory. No driver, kernel API, undocumented call or sensor write is used.</summary>
public sealed class WindowsReadOnlyDiagnosticsCollector
{
    /// <summary>
    /// Fills a new dictionary on each call but appends to the caller's notes list, which must not
    /// be null and keeps entries across calls; it ends with two fixed explanatory notes.
    /// </summary>
    public Dictionary<string, string> Collect(List<string> notes)
    {
        var result = new Dictionary<string, string>();
        QueryCount(result, notes, "ReliabilityMonitor", "root\\cimv2", "SELECT RecordNumber FROM Win32_ReliabilityRecords");
        QueryCount(result, notes, "SignedDrivers", "root\\cimv2", "SELECT DeviceID FROM Win32_PnPSignedDriver");
        QueryCount(result, notes, "ProblemDevices", "root\\cimv2", "SELECT DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
        QueryCount(result, notes, "AcpiDevices", "root\\cimv2", "SELECT DeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'ACPI%'");
        QueryCount(result, notes, "StoragePhysicalDisks", "root\\Microsoft\\Windows\\Storage", "SELECT ObjectId FROM MSFT_PhysicalDisk");
        QueryCount(result, notes, "StorageReliabilityCounters", "root\\Microsoft\\Windows\\Storage", "SELECT DeviceId FROM MSFT_StorageReliabilityCounter");
        // Counts are ints written as text; -1 means the log could not be read, unlike 0, which
        // means no matching events.
        result["WheaEvents7Days"] = CountEvents("System", "Microsoft-Windows-WHEA-Logger", TimeSpan.FromDays(7), notes).ToString();
        // The 30-day window is 2,592,000,000 ms, above int range, which is why the window is cast
        // to long in the query.
        result["BugCheckEvents30Days"] = CountEvents("System", "Microsoft-Windows-WER-SystemErrorReporting", TimeSpan.FromDays(30), notes, 1001).ToString();
        // For folders, 0 means the folder is absent and -1 means it could not be enumerated;
        // subfolders are included.
        result["WerReportFiles"] = CountFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft\\Windows\\WER"), "*", notes).ToString();
        result["Minidumps"] = CountFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump"), "*.dmp", notes).ToString();
        result["LiveKernelReports"] = CountFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "LiveKernelReports"), "*.dmp", notes).ToString();
        // File.Exists gives False rather than throwing when the file is missing or unreadable, so
        // this key needs no catch.
        result["MemoryDumpPresent"] = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "MEMORY.DMP")).ToString();
        result["EtwSessions"] = ReadEtwSessions(notes);
        result["PerformanceCounterProviders"] = ProbePerformanceCounterWmi(notes);
        notes.Add("Kernel data is read only through documented Windows Event Log, WMI/CIM, file metadata and performance interfaces. Administrator rights do not provide arbitrary kernel memory access.");
        notes.Add("No kernel driver is bundled. Deeper sensors that require a correctly signed read-only driver are reported Unavailable; unsigned, vulnerable and bypass drivers are never loaded.");
        return result;
    }

    /// <summary>
    /// Stores the number of objects the WMI query returns under key, or "Unavailable" plus a note
    /// if the namespace or class can't be queried.
    /// </summary>
    private static void QueryCount(Dictionary<string, string> result, List<string> notes, string key, string scope, string query)
    {
        try { using var searcher = new ManagementObjectSearcher(scope, query); result[key] = searcher.Get().Count.ToString(); }
        catch (Exception ex) { result[key] = "Unavailable"; notes.Add(key + " unavailable: " + ex.Message); }
    }

    private static int CountEvents(string log, string provider, TimeSpan window, List<string> notes, int? eventId = null)
    {
        try
        {
            // Adds an EventID clause only when one is given.
            var id = eventId is null ? "" : $" and EventID={eventId}";
            // Builds an XPath filter on provider name, optional event id and age in milliseconds:
            // 7 days gives timediff <= 604800000.
            var query = new EventLogQuery(log, PathType.LogName, $"*[System[Provider[@Name='{provider}']{id} and TimeCreated[timediff(@SystemTime) <= {(long)window.TotalMilliseconds}]]]");
            using var reader = new EventLogReader(query);
            int count = 0;
            // Each record is disposed as soon as it is counted; only the count is kept.
            while (reader.ReadEvent() is { } record) { using (record) count++; }
            return count;
        }
        catch (Exception ex) { notes.Add(provider + " event access unavailable: " + ex.Message); return -1; }
    }

    private static int CountFiles(string root, string pattern, List<string> notes)
    {
        // Enumeration is lazy, so an access error in a subfolder surfaces during Count and lands
        // in the catch.
        try { return Directory.Exists(root) ? Directory.EnumerateFiles(root, pattern, SearchOption.AllDirectories).Count() : 0; }
        catch (Exception ex) { notes.Add("File metadata access unavailable for " + root + ": " + ex.Message); return -1; }
    }

    private static string ReadEtwSessions(List<string> notes)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo { FileName = "logman.exe", Arguments = "query -ets", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true });
            if (process == null) return "Unavailable";
            // Reading all output before waiting keeps a full pipe from blocking the child; the 5 s
            // wait therefore starts only once output has ended.
            var output = process.StandardOutput.ReadToEnd();
            // On timeout the process is killed as a best effort and a timeout marker is returned.
            if (!process.WaitForExit(5000)) { try { process.Kill(); } catch { } return "Unavailable (timeout)"; }
            if (process.ExitCode != 0) return "Unavailable (exit " + process.ExitCode + ")";
            // Counts every non-empty output line except those starting with "Data Collector",
            // ignoring case.
            var rows = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Count(line => !line.StartsWith("Data Collector", StringComparison.OrdinalIgnoreCase));
            return $"{rows} active/session rows";
        }
        catch (Exception ex) { notes.Add("ETW session inventory unavailable: " + ex.Message); return "Unavailable"; }
    }

    private static string ProbePerformanceCounterWmi(List<string> notes)
    {
        // Uses the searcher's default namespace and reports Available when the processor _Total
        // instance is returned.
        try { using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PerfFormattedData_PerfOS_Processor WHERE Name='_Total'"); return searcher.Get().Count > 0 ? "Available" : "Unavailable"; }
        catch (Exception ex) { notes.Add("Performance counters unavailable: " + ex.Message); return "Unavailable"; }
    }
}
