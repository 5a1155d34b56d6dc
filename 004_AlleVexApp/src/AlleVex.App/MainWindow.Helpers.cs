/*
 * Stateless helpers for the main window: shared brushes for the sidebar's active and inactive
 * states, a holder that ties a hardware category label to its test ids, text formatters for bytes,
 * on/off flags, uptime and one-line summaries, parsing of a Defender message for its resource
 * path, resolving a command line to an existing file, and a fixed changelog list. None of them
 * keeps state between calls, so they can be called in any order; only TryResolveCommandPath reads
 * the environment and checks the disk.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using AlleVex.Core.HardwareValidation;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static, so every window instance shares these four brush objects; they come as active and
    /// inactive pairs of a background brush and a text brush.
    /// </summary>
    private static readonly Brush ActiveSidebarBrush = new SolidColorBrush(Color.FromRgb(245, 166, 35));
    private static readonly Brush InactiveSidebarBrush = new SolidColorBrush(Color.FromRgb(18, 18, 18));
    private static readonly Brush ActiveTextBrush = new SolidColorBrush(Color.FromRgb(10, 10, 10));
    private static readonly Brush InactiveTextBrush = new SolidColorBrush(Color.FromRgb(214, 211, 203));
    /// <summary>
    /// Pairs a display label with the test ids it runs; TestIds may be empty and Descriptor may be
    /// null.
    /// </summary>
    private sealed class HardwareCategoryOption
    {
        /// <summary>
        /// Shared sentinel with no tests and no descriptor, so one instance stands for "no
        /// category" everywhere.
        /// </summary>
        public static readonly HardwareCategoryOption None = new("None", Array.Empty<string>(), null);

        public HardwareCategoryOption(
            string label,
            IReadOnlyList<string> testIds,
            HardwareTestDescriptor? descriptor)
        {
            Label = label;
            TestIds = testIds;
            Descriptor = descriptor;
        }

        public string Label { get; }

        public IReadOnlyList<string> TestIds { get; }

        public HardwareTestDescriptor? Descriptor { get; }
    }

    /// <summary>
    /// Returns the trimmed text between "Path:" and "Detection Origin:", matched
    /// case-insensitively, or the rest of the message if no origin follows; for example "Path:
    /// C:\a.exe Detection Origin: Local" gives "C:\a.exe". It returns "" for blank input or a
    /// missing "Path:".
    /// </summary>
    private static string ExtractDefenderResource(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return "";
        }

        var pathIndex = message.IndexOf("Path:", StringComparison.OrdinalIgnoreCase);
        if (pathIndex < 0)
        {
            return "";
        }

        // Skipping past the marker makes the origin search start after it, so the slice never
        // includes the "Path:" label.
        pathIndex += "Path:".Length;
        var originIndex = message.IndexOf("Detection Origin:", pathIndex, StringComparison.OrdinalIgnoreCase);
        var rawPath = originIndex < 0 ? message[pathIndex..] : message[pathIndex..originIndex];
        return rawPath.Trim();
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or reaches TB: 1536 becomes "1.5 KB".
    /// Values under 1024, negatives included, never enter the loop and print as raw bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;

        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        // The "0.##" format keeps at most two decimals and drops trailing zeros, so 2048 prints "2
        // KB".
        return unitIndex == 0 ? $"{bytes} B" : $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// Flattens text to one line and caps it; when cut, "..." is appended, so the result can reach
    /// maxLength + 3 characters. Blank input gives "".
    /// </summary>
    private static string SafeTrim(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        value = value.Replace("\r", " ").Replace("\n", " ");
        // One Replace pass only halves each run of spaces, so it repeats: four spaces become two,
        // then one.
        while (value.Contains("  "))
        {
            value = value.Replace("  ", " ");
        }

        return value.Length <= maxLength ? value : value[..maxLength] + "...";
    }

    /// <summary>
    /// Tries a leading quoted path, then the first drive-letter path up to the first ".exe", then
    /// the first space-separated token. It returns true only if that candidate exists on disk;
    /// otherwise path stays "".
    /// </summary>
    private static bool TryResolveCommandPath(string command, out string path)
    {
        path = "";
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        // Expanding variables first lets forms like %SystemRoot%\x.exe resolve to a real path for
        // File.Exists.
        var expanded = Environment.ExpandEnvironmentVariables(command.Trim());
        var quoted = Regex.Match(expanded, "^\"(?<path>[^\"]+)\"");
        var candidate = quoted.Success ? quoted.Groups["path"].Value : "";

        if (string.IsNullOrWhiteSpace(candidate))
        {
            var exePath = Regex.Match(expanded, @"(?<path>[A-Za-z]:\\.+?\.exe)", RegexOptions.IgnoreCase);
            if (exePath.Success)
            {
                candidate = exePath.Groups["path"].Value;
            }
        }

        if (string.IsNullOrWhiteSpace(candidate))
        {
            // Last resort: an unquoted path with spaces and no ".exe" is cut at the first space
            // here and usually fails the existence check.
            candidate = expanded.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim('"') ?? "";
        }

        if (!File.Exists(candidate))
        {
            return false;
        }

        path = candidate;
        return true;
    }

    /// <summary>
    /// A null value means the state could not be read, shown as "Unknown".
    /// </summary>
    private static string FormatBool(bool? value)
    {
        return value switch
        {
            true => "On",
            false => "Off",
            _ => "Unknown"
        };
    }

    /// <summary>
    /// Picks the largest whole unit and drops seconds: 1 day 2 h 5 m gives "1d 2h 5m", and 59
    /// seconds gives "0m".
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        if (uptime.TotalDays >= 1)
        {
            return $"{uptime.Days}d {uptime.Hours}h {uptime.Minutes}m";
        }

        if (uptime.TotalHours >= 1)
        {
            return $"{uptime.Hours}h {uptime.Minutes}m";
        }

        return $"{uptime.Minutes}m";
    }

    /// <summary>
    /// Each entry holds a version, a date string and its notes, listed from the highest version
    /// down.
    /// </summary>
    private static readonly ChangelogEntry[] ChangelogEntries =
    [
        new(
            "1.1.4",
            "2026-10-21",
            [
                "Preserves Windows event messages, IDs, event data and XML in the background, with recovery of available events from the last seven days.",
                "Creates event incident reports for graphics resets and application crashes/hangs even without a Windows restart.",
                "Records system commit and process memory to help investigate memory pressure, and includes graphics driver details.",
                "Adds a support ZIP export in Settings and checks updates.example for updates at startup. Downloads start only when you click; diagnostic data is never uploaded automatically."
            ]),
        new(
            "1.1.3",
            "2026-09-03",
            [
                "Added encrypted .bpdiag report archives for saving and reopening full diagnostic reports.",
                "Registered Garreto report archives with Windows so installed builds can open them directly.",
                "Updated the Reports screen wording so archive files are the normal saved-report path instead of plain text exports."
            ]),
        new(
            "1.1.2",
            "2026-08-17",
            [
                "Consolidated repeated security findings into cleaner grouped summaries.",
                "Reduced false positives from URL-only script content and trusted development shell history.",
                "Made dormant low-confidence artifacts mostly informational instead of score-heavy warnings.",
                "Improved crash context so old incidents and one-off app crashes do not dominate the quick verdict.",
                "Filtered 0% crash causes out of the main cause lists."
            ]),
        new(
            "1.1.1",
            "2026-08-17",
            [
                "Added a one-time update popup so users can see what changed after installing a newer build.",
                "Added changelog access from Settings, so the update notes are easy to reopen later.",
                "Improved installer update wording when an older AlleVex install is detected.",
                "Kept the update experience fully local for now: no server check and no uploaded telemetry."
            ])
    ];
}
