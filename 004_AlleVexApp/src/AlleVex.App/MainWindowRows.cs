/*
 * Plain data types for the app's UI: a small state object with one nullable version string, a
 * changelog entry record, and one row class per list. The row classes hold only init-only
 * properties and carry no logic. Apart from InsightTimelineRow's nullable time, every row property
 * is a string that defaults to empty.
 */
namespace AlleVex.App;

/// <summary>State the app keeps between runs in %LOCALAPPDATA%\AlleVex\ui-state.json.</summary>
public sealed class UiState
{
    /// <summary>
    /// Null until a version is assigned; it has a public setter, so it can be changed after
    /// construction.
    /// </summary>
    public string? LastChangelogVersion { get; set; }
}

/// <summary>
/// As a positional record it compares by value, but Highlights is compared by list reference, not
/// by its items. ReleaseDate is plain text and is never parsed.
/// </summary>
public sealed record ChangelogEntry(string Version, string ReleaseDate, IReadOnlyList<string> Highlights);

// Rows the pages' lists show; MainWindow builds them from the scan report.
public sealed class IssueDashboardRow
{
    /// <summary>
    /// Init-only with an empty default, so a column left unset shows empty text rather than null,
    /// and the row cannot change after it is built.
    /// </summary>
    public string Severity { get; init; } = "";
    public string Classification { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Recommendation { get; init; } = "";
}

public sealed class EventPageRow
{
    public string Time { get; init; } = "";
    public string Source { get; init; } = "";
    public string EventId { get; init; } = "";
    public string Reason { get; init; } = "";
    public string AffectedApp { get; init; } = "";
}

public sealed class NetworkPageRow
{
    public string Risk { get; init; } = "";
    public string Process { get; init; } = "";
    /// <summary>
    /// Numbers such as the process id are kept as strings, like every other column here.
    /// </summary>
    public string Pid { get; init; } = "";
    public string Protocol { get; init; } = "";
    public string Local { get; init; } = "";
    public string Remote { get; init; } = "";
    public string State { get; init; } = "";
    public string Reason { get; init; } = "";
}

public sealed class InsightTimelineRow
{
    /// <summary>
    /// Unlike the other rows' text times, this stays a nullable DateTime and is null unless it is
    /// set.
    /// </summary>
    public DateTime? Time { get; init; }
    public string Severity { get; init; } = "";
    public string Category { get; init; } = "";
    public string Source { get; init; } = "";
    public string EventId { get; init; } = "";
    public string Message { get; init; } = "";
    public string LikelyMeaning { get; init; } = "";
}

public sealed class InsightSpikeRow
{
    public string Time { get; init; } = "";
    public string Category { get; init; } = "";
    public string Value { get; init; } = "";
    public string ProcessName { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Detail { get; init; } = "";
}

public sealed class CrashCauseRow
{
    public string Confidence { get; init; } = "";
    public string Cause { get; init; } = "";
    public string Conclusion { get; init; } = "";
}

public sealed class CrashTimelineRow
{
    public string Time { get; init; } = "";
    public string Phase { get; init; } = "";
    public string Provider { get; init; } = "";
    public string EventId { get; init; } = "";
    public string Summary { get; init; } = "";
}

public sealed class CrashEvidenceRow
{
    public string Time { get; init; } = "";
    public string Source { get; init; } = "";
    public string Evidence { get; init; } = "";
}
