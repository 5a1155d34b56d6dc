/*
 * Keeps validation data as files under AlleVex\HardwareValidation in the machine-wide
 * CommonApplicationData folder. It stores an active-state JSON file, one run JSON per session in
 * History, one text report per session in Reports, and latest-report.txt, which holds the newest
 * report's path. Write methods let exceptions propagate, while the read methods and
 * MarkActiveStateClean swallow every exception and yield null, an empty list or nothing. Files are
 * named by SessionId, so saving a second run with the same SessionId overwrites the first.
 */
using System.IO;
using System.Text.Json;

namespace AlleVex.Core.HardwareValidation;

public sealed class HardwareValidationStorageService
{
    /// <summary>
    /// These paths are static and recomputed on each access, so every instance shares the same
    /// locations.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "AlleVex", "HardwareValidation");
    public static string HistoryFolder => Path.Combine(Root, "History");
    public static string ReportsFolder => Path.Combine(Root, "Reports");
    public static string ActiveStatePath => Path.Combine(Root, "validation-active.json");
    /// <summary>
    /// Only writes pass these options. Reads call Deserialize with defaults, which works because
    /// the options only add indentation.
    /// </summary>
    readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public HardwareValidationStorageService()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(HistoryFolder);
        Directory.CreateDirectory(ReportsFolder);
    }

    public void WriteActiveState(ValidationActiveState state)
    {
        // Recreates Root in case it was removed after construction. WriteAllText replaces the
        // whole file.
        Directory.CreateDirectory(Root);
        File.WriteAllText(ActiveStatePath, JsonSerializer.Serialize(state, _jsonOptions));
    }

    /// <summary>
    /// Read-modify-write of the active-state file. It silently does nothing when the file is
    /// missing, unreadable, or belongs to another session or test.
    /// </summary>
    public void MarkActiveStateClean(string sessionId, string testId)
    {
        try
        {
            if (!File.Exists(ActiveStatePath)) return;
            var state = JsonSerializer.Deserialize<ValidationActiveState>(File.ReadAllText(ActiveStatePath));
            if (state is null || state.SessionId != sessionId || state.TestId != testId) return;
            state.CleanCompletion = true;
            File.WriteAllText(ActiveStatePath, JsonSerializer.Serialize(state, _jsonOptions));
        }
        catch { }
    }

    public ValidationActiveState? ReadActiveState()
    {
        // Returns null both when no file exists and when its JSON cannot be read.
        try { return File.Exists(ActiveStatePath) ? JsonSerializer.Deserialize<ValidationActiveState>(File.ReadAllText(ActiveStatePath)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// The three writes run in sequence. If one throws, the later ones are skipped, so the
    /// latest-report pointer only changes after the report file itself was written.
    /// </summary>
    public string SaveRun(HardwareValidationRun run, string reportText)
    {
        var jsonPath = Path.Combine(HistoryFolder, $"{run.SessionId}.json");
        var reportPath = Path.Combine(ReportsFolder, $"{run.SessionId}.txt");
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(run, _jsonOptions));
        File.WriteAllText(reportPath, reportText);
        File.WriteAllText(Path.Combine(Root, "latest-report.txt"), reportPath);
        return reportPath;
    }

    public IReadOnlyList<HardwareValidationRun> ReadHistory(int take = 20)
    {
        try
        {
            // Picks the newest files by last-write time before parsing them. Unreadable files
            // still count toward take, so with the default of 20 the list may hold fewer runs.
            return Directory.EnumerateFiles(HistoryFolder, "*.json", SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc).Take(take)
                .Select(path =>
                {
                    try { return JsonSerializer.Deserialize<HardwareValidationRun>(File.ReadAllText(path)); }
                    catch { return null; }
                })
                .Where(r => r is not null).Cast<HardwareValidationRun>().ToList();
        }
        catch { return Array.Empty<HardwareValidationRun>(); }
    }

    public string? GetLatestReportPath()
    {
        try
        {
            var latest = Path.Combine(Root, "latest-report.txt");
            if (!File.Exists(latest)) return null;
            // Trim drops surrounding whitespace. Null is returned if the referenced report has
            // since been deleted.
            var value = File.ReadAllText(latest).Trim();
            return File.Exists(value) ? value : null;
        }
        catch { return null; }
    }
}
