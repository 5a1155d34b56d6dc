/*
 * Builds one full health and security report for a Windows PC by running a fixed sequence of
 * scanners, one after another, and turning their raw snapshots into ranked HealthIssue entries,
 * root-cause summaries and scores. CreateReportAsync is the only entry point. It materializes each
 * scanner's output once, then feeds the same lists to the crash correlation engine, the hardware
 * diagnostics scanner, the static Analyze* helpers, BuildRootCauses and the score engine. Progress
 * is reported as steps 1 to 25 of 25 before each stage. The finished report is handed to the
 * insights service, and a copy carrying those insights is returned.
 */
using System.Security.Principal;
using AlleVex.Core.Models;
using AlleVex.Core.Scanners;

namespace AlleVex.Core.Services;

public sealed class HealthReportService
{
    /// <summary>
    /// Each scanner and engine below is created once per service instance and reused by every call
    /// to CreateReportAsync. Apart from these instances the service keeps no fields, so each report
    /// is built only from the current scan plus whatever the monitoring and insights services read
    /// or store themselves.
    /// </summary>
    private readonly SystemInfoScanner _systemInfoScanner = new();
    private readonly DiskScanner _diskScanner = new();
    private readonly PhysicalDiskScanner _physicalDiskScanner = new();
    private readonly WindowsUpdateScanner _windowsUpdateScanner = new();
    private readonly TemperatureScanner _temperatureScanner = new();
    private readonly DriverHealthScanner _driverHealthScanner = new();
    private readonly FileThreatScanner _fileThreatScanner = new();
    private readonly DeepPersistenceScanner _deepPersistenceScanner = new();
    private readonly MalwareArtifactScanner _malwareArtifactScanner = new();
    private readonly ProcessScanner _processScanner = new();
    private readonly StartupScanner _startupScanner = new();
    private readonly ServiceScanner _serviceScanner = new();
    private readonly ScheduledTaskScanner _scheduledTaskScanner = new();
    private readonly NetworkScanner _networkScanner = new();
    private readonly HostsFileScanner _hostsFileScanner = new();
    private readonly EventLogScanner _eventLogScanner = new();
    private readonly BsodScanner _bsodScanner = new();
    private readonly SecurityStatusScanner _securityStatusScanner = new();
    /// <summary>
    /// Does no scanning of its own: CreateReportAsync passes it the already collected stability
    /// events, BSOD dumps, temperatures, driver issues and physical disks, so it must run after
    /// those scanners finish.
    /// </summary>
    private readonly CrashCorrelationEngine _crashCorrelationEngine = new();
    private readonly HardwareDiagnosticsScanner _hardwareDiagnosticsScanner = new();
    private readonly WindowsIntegrityScanner _windowsIntegrityScanner = new();
    /// <summary>
    /// Only read from here: the last monitoring session and the stored live security-watch alerts
    /// are pulled into the report. Nothing in this class starts or stops monitoring.
    /// </summary>
    private readonly MonitoringModeService _monitoringModeService = new();
    /// <summary>
    /// Turns the collected issues and raw lists into category scores; its OverallHealth value
    /// becomes the report's HealthScore.
    /// </summary>
    private readonly DiagnosticScoreEngine _scoreEngine = new();
    /// <summary>
    /// Receives the finished report and returns insights that are attached to the copy
    /// CreateReportAsync returns; per its call name it also persists them.
    /// </summary>
    private readonly DiagnosticInsightsService _diagnosticInsightsService = new();

    /// <summary>
    /// Runs every stage in order, awaiting each before starting the next, so total time is the sum
    /// of all scanner times. The optional progress sink gets one snapshot per stage; passing null
    /// simply skips reporting. The returned report holds the raw scanner lists, the derived issues,
    /// root causes, scores and insights.
    /// </summary>
    public async Task<HealthReport> CreateReportAsync(IProgress<ScanProgressSnapshot>? progress = null)
    {
        // Privilege is checked first because the result is needed later: AnalyzeDeepPersistence
        // adds an informational issue when the process is not elevated, and the flag is stored on
        // the report.
        ReportProgress(progress, 1, 25, "Checking privileges", "Checking whether AlleVex is running as administrator...");
        var isRunningAsAdministrator = IsRunningAsAdministrator();

        ReportProgress(progress, 2, 25, "Scanning system", "Reading Windows, CPU, GPU, RAM and uptime...");
        // Task.Run moves each scanner, including any synchronous work before its first await, onto
        // the thread pool, so a caller on a UI context is not blocked while a scanner reads the
        // system.
        var system = await Task.Run(async () => await _systemInfoScanner.ScanAsync());

        ReportProgress(progress, 3, 25, "Scanning disks", "Checking drive capacity and free space...");
        // ToList materializes each scanner's sequence once; the same list is later read by several
        // analyzers, the correlation engine, BuildRootCauses and the score engine, so
        // re-enumerating a lazy sequence would repeat the scan.
        var disks = (await Task.Run(async () => await _diskScanner.ScanAsync())).ToList();

        ReportProgress(progress, 4, 25, "Scanning physical disks", "Checking physical disk health and operational status...");
        var physicalDisks = (await Task.Run(async () => await _physicalDiskScanner.ScanAsync())).ToList();

        ReportProgress(progress, 5, 25, "Scanning temperatures", "Reading GPU and available system temperature sensors...");
        var temperatures = (await Task.Run(async () => await _temperatureScanner.ScanAsync())).ToList();

        ReportProgress(progress, 6, 25, "Scanning Windows Update", "Checking update service and latest successful update...");
        var windowsUpdate = await Task.Run(async () => await _windowsUpdateScanner.ScanAsync());

        ReportProgress(progress, 7, 25, "Scanning drivers", "Checking Device Manager driver and hardware status...");
        var driverIssues = (await Task.Run(async () => await _driverHealthScanner.ScanAsync())).ToList();

        ReportProgress(progress, 8, 25, "Scanning suspicious files", "Checking user folders for suspicious executables and script droppers...");
        var fileThreats = (await Task.Run(async () => await _fileThreatScanner.ScanAsync())).ToList();

        ReportProgress(progress, 9, 25, "Scanning malware artifacts", "Checking simulator/malware-style heartbeat logs, collection files, redacted artifacts and exfil packages...");
        var malwareArtifacts = (await Task.Run(async () => await _malwareArtifactScanner.ScanAsync())).ToList();

        ReportProgress(progress, 10, 25, "Scanning active processes", "Checking running apps and suspicious process patterns...");
        var processes = (await Task.Run(async () => await _processScanner.ScanAsync())).ToList();

        ReportProgress(progress, 11, 25, "Scanning startup entries", "Checking programs that start with Windows...");
        var startupEntries = (await Task.Run(async () => await _startupScanner.ScanAsync())).ToList();

        ReportProgress(progress, 12, 25, "Scanning services", "Checking Windows services and persistence patterns...");
        var services = (await Task.Run(async () => await _serviceScanner.ScanAsync())).ToList();

        ReportProgress(progress, 13, 25, "Scanning scheduled tasks", "Checking scheduled tasks for persistence and suspicious commands...");
        var scheduledTasks = (await Task.Run(async () => await _scheduledTaskScanner.ScanAsync())).ToList();

        ReportProgress(progress, 14, 25, "Scanning deep persistence", "Checking registry Run keys, Defender exclusions, WMI subscriptions, ProgramData and PowerShell history...");
        var deepPersistenceFindings = (await Task.Run(async () => await _deepPersistenceScanner.ScanAsync())).ToList();

        ReportProgress(progress, 15, 25, "Scanning network", "Checking active network connections and process ownership...");
        var networkConnections = (await Task.Run(async () => await _networkScanner.ScanAsync())).ToList();

        ReportProgress(progress, 16, 25, "Scanning hosts file", "Checking domain redirects and blocked security domains...");
        var hostsEntries = (await Task.Run(async () => await _hostsFileScanner.ScanAsync())).ToList();

        ReportProgress(progress, 17, 25, "Scanning stability logs", "Reading recent crash, shutdown, driver and application events...");
        var stabilityEvents = (await Task.Run(async () => await _eventLogScanner.ScanAsync())).ToList();

        ReportProgress(progress, 18, 25, "Scanning BSOD dumps", "Reading BugCheck events and available crash dump files...");
        var bsodDumps = (await Task.Run(async () => await _bsodScanner.ScanAsync())).ToList();

        ReportProgress(progress, 19, 25, "Scanning security status", "Checking Microsoft Defender and Windows Firewall...");
        var securityStatus = await Task.Run(async () => await _securityStatusScanner.ScanAsync());

        ReportProgress(progress, 20, 25, "Running Crash analysis", "Classifying incidents, building timelines, reading WER/Reliability data and correlating dump files...");
        // Crash correlation runs directly on the caller's context rather than through Task.Run,
        // and depends on five earlier results, so it cannot move above the scanners that produce
        // them.
        var crashInvestigation = await _crashCorrelationEngine.AnalyzeAsync(stabilityEvents, bsodDumps, temperatures, driverIssues, physicalDisks);

        ReportProgress(progress, 21, 25, "Scanning hardware diagnostics", "Checking RAM module layout, BIOS, hardware evidence and confidence scores...");
        // Hardware diagnostics also reuses earlier results (system info, events, temperatures,
        // drivers and physical disks) instead of rescanning them.
        var hardwareDiagnostics = await _hardwareDiagnosticsScanner.ScanAsync(system, stabilityEvents, temperatures, driverIssues, physicalDisks);

        ReportProgress(progress, 22, 25, "Checking Windows integrity options", "Preparing safe SFC, DISM, driverquery and pnputil diagnostics without running repairs...");
        // Passing executeSafeChecks: false keeps this stage to preparing integrity-check
        // information; per the progress text no repair commands are run during a report.
        var windowsIntegrity = await _windowsIntegrityScanner.ScanAsync(executeSafeChecks: false);
        ReportProgress(progress, 23, 25, "Reading Monitoring Mode", "Checking bounded telemetry ring buffer and abnormal previous session state...");
        // Both monitoring reads are synchronous calls on the current thread; the alerts are
        // consumed twice, once by AnalyzeSecurityWatchAlerts and once copied onto the report.
        var monitoring = _monitoringModeService.ReadLastSession();
        var securityWatchAlerts = _monitoringModeService.ReadSecurityWatchAlerts();
        ReportProgress(progress, 24, 25, "Analyzing results", "Building final health report, category scores and scan conclusions...");
        // Issues are appended in a fixed order, system and storage first and security status last,
        // and that order is the order the report presents them in unless a consumer sorts them.
        var issues = new List<HealthIssue>();

        issues.AddRange(AnalyzeSystem(system));
        issues.AddRange(AnalyzeDisks(disks));
        issues.AddRange(AnalyzePhysicalDisks(physicalDisks));
        issues.AddRange(AnalyzeTemperatures(temperatures));
        issues.AddRange(AnalyzeWindowsUpdate(windowsUpdate));
        issues.AddRange(AnalyzeDrivers(driverIssues));
        issues.AddRange(AnalyzeFileThreats(fileThreats));
        issues.AddRange(AnalyzeMalwareArtifacts(malwareArtifacts));
        // The elevation flag travels with the deep-persistence findings so that one informational
        // issue explains why protected areas may be incomplete.
        issues.AddRange(AnalyzeDeepPersistence(deepPersistenceFindings, isRunningAsAdministrator));

        // All six live-security sources go through one helper, each capped at six deduplicated
        // issues, so this call can add at most 36 entries.
        issues.AddRange(AnalyzeSecurity(processes, startupEntries, services, scheduledTasks, networkConnections, hostsEntries));
        issues.AddRange(AnalyzeSecurityWatchAlerts(securityWatchAlerts));
        // Defender threat events and general stability analysis both read the same stability event
        // list; Defender detections are pulled out by provider and event id, so they are not
        // filtered away by the crash-focused checks.
        issues.AddRange(AnalyzeDefenderEvents(stabilityEvents));
        issues.AddRange(AnalyzeStabilityEvents(stabilityEvents));
        issues.AddRange(AnalyzeBsodDumps(bsodDumps));
        issues.AddRange(AnalyzeCrashInvestigation(crashInvestigation));
        issues.AddRange(AnalyzeHardwareDiagnostics(hardwareDiagnostics));
        issues.AddRange(AnalyzeSecurityStatus(securityStatus));

        // A single informational placeholder guarantees the issue list is never empty, so
        // consumers and the score engine always receive at least one entry.
        if (issues.Count == 0)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Info,
                Title = "No major issues detected",
                Description = "The scan did not find obvious system, storage, temperature, driver, malware persistence, network, BSOD, or crash-pattern problems.",
                Recommendation = "If the PC still crashes, run a longer stress test and check PSU, RAM/XMP, GPU load, and temperatures while reproducing the issue."
            });
        }

        // Heuristic root causes come first; up to five correlation-engine assessments with
        // positive confidence are then appended. Because the append happens after BuildRootCauses
        // returns, its "No obvious root cause" fallback can still appear alongside those
        // assessments.
        var rootCauses = BuildRootCauses(physicalDisks, temperatures, driverIssues, stabilityEvents, bsodDumps, fileThreats, malwareArtifacts, deepPersistenceFindings, processes, startupEntries, services, scheduledTasks, securityStatus);
        // Each assessment is mapped into the same snapshot shape as the heuristic causes: a
        // confidence of 82 becomes the string "82%", empty supporting evidence becomes a single
        // placeholder sentence, and at most three items of evidence against are listed in the
        // recommended-action text.
        rootCauses.AddRange(crashInvestigation.CauseAssessments
            .Where(a => a.Confidence > 0)
            .Take(5)
            .Select(a => new RootCauseSnapshot
            {
                Category = a.Cause,
                Confidence = $"{a.Confidence}%",
                Summary = a.Conclusion,
                Evidence = string.Join("; ", a.SupportingEvidence.DefaultIfEmpty("No strong supporting evidence.")),
                RecommendedAction = a.EvidenceAgainst.Count > 0 ? "Evidence against: " + string.Join("; ", a.EvidenceAgainst.Take(3)) : "Use the recommendations section for next diagnostic steps."
            }));

        // Scoring happens after all issues exist, because the engine receives the complete issue
        // list together with the raw lists and the correlation and integrity results.
        var scores = _scoreEngine.Calculate(issues, stabilityEvents, physicalDisks, driverIssues, fileThreats, malwareArtifacts, deepPersistenceFindings, processes, securityStatus, crashInvestigation, windowsIntegrity);

        // This first report carries everything except diagnostic insights, since the insights
        // service needs a complete report as its input.
        var result = new HealthReport
        {
            CreatedAt = DateTime.Now,
            System = system,
            Disks = disks,
            PhysicalDisks = physicalDisks,
            Temperatures = temperatures,
            WindowsUpdate = windowsUpdate,
            DriverIssues = driverIssues,
            FileThreats = fileThreats,
            Processes = processes,
            StartupEntries = startupEntries,
            Services = services,
            ScheduledTasks = scheduledTasks,
            NetworkConnections = networkConnections,
            HostsEntries = hostsEntries,
            StabilityEvents = stabilityEvents,
            BsodDumps = bsodDumps,
            SecurityStatus = securityStatus,
            RootCauses = rootCauses,
            Issues = issues,
            HealthScore = scores.OverallHealth,
            Scores = scores,
            IsRunningAsAdministrator = isRunningAsAdministrator,
            DeepPersistenceFindings = deepPersistenceFindings,
            MalwareArtifacts = malwareArtifacts,
            CrashInvestigation = crashInvestigation,
            HardwareDiagnostics = hardwareDiagnostics,
            WindowsIntegrity = windowsIntegrity,
            Monitoring = monitoring,
            SecurityWatchAlerts = securityWatchAlerts.ToList(),
            ScanModes = BuildScanModes()
        };

        // Insights are built last because they compare the whole finished report, including scores
        // and monitoring data.
        ReportProgress(progress, 25, 25, "Building insights", "Comparing baseline, timeline, startup impact, network safety and monitoring spikes...");
        var diagnosticInsights = _diagnosticInsightsService.BuildAndPersist(result);

        // The returned report repeats every value from result and adds DiagnosticInsights; any new
        // HealthReport property must be set in both initializers, or it will be missing from what
        // callers receive.
        return new HealthReport
        {
            CreatedAt = result.CreatedAt,
            System = result.System,
            Disks = result.Disks,
            PhysicalDisks = result.PhysicalDisks,
            Temperatures = result.Temperatures,
            WindowsUpdate = result.WindowsUpdate,
            DriverIssues = result.DriverIssues,
            FileThreats = result.FileThreats,
            Processes = result.Processes,
            StartupEntries = result.StartupEntries,
            Services = result.Services,
            ScheduledTasks = result.ScheduledTasks,
            NetworkConnections = result.NetworkConnections,
            HostsEntries = result.HostsEntries,
            StabilityEvents = result.StabilityEvents,
            BsodDumps = result.BsodDumps,
            SecurityStatus = result.SecurityStatus,
            RootCauses = result.RootCauses,
            Issues = result.Issues,
            HealthScore = result.HealthScore,
            Scores = result.Scores,
            IsRunningAsAdministrator = result.IsRunningAsAdministrator,
            DeepPersistenceFindings = result.DeepPersistenceFindings,
            MalwareArtifacts = result.MalwareArtifacts,
            CrashInvestigation = result.CrashInvestigation,
            HardwareDiagnostics = result.HardwareDiagnostics,
            WindowsIntegrity = result.WindowsIntegrity,
            Monitoring = result.Monitoring,
            SecurityWatchAlerts = result.SecurityWatchAlerts,
            ScanModes = result.ScanModes,
            DiagnosticInsights = diagnosticInsights
        };
    }

    /// <summary>
    /// Reports whether the current Windows identity belongs to the built-in Administrators role.
    /// Any failure while reading the identity is treated as not elevated rather than stopping the
    /// scan.
    /// </summary>
    private static bool IsRunningAsAdministrator()
    {
        try
        {
            // The identity is disposable; the using declaration releases it when the method leaves
            // the try block.
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Falling back to false makes the report assume limited access, which adds the "not
            // running as administrator" informational issue instead of claiming full coverage.
            return false;
        }
    }

    /// <summary>
    /// Packs one stage into a ScanProgressSnapshot. Step and totalSteps are passed as given; every
    /// call in this class uses 25 as the total, so a progress bar can compute step / 25.
    /// </summary>
    private static void ReportProgress(IProgress<ScanProgressSnapshot>? progress, int step, int totalSteps, string title, string detail)
    {
        // The null-conditional call turns reporting into a no-op when no progress sink was
        // supplied.
        progress?.Report(new ScanProgressSnapshot
        {
            Step = step,
            TotalSteps = totalSteps,
            Title = title,
            Detail = detail
        });
    }

    /// <summary>
    /// Produces at most two issues from system info: a RAM warning and an uptime note.
    /// </summary>
    private static List<HealthIssue> AnalyzeSystem(SystemSnapshot system)
    {
        var issues = new List<HealthIssue>();

        // The lower bound skips the warning when RAM could not be read and is zero; for example
        // 7.9 GB gives a warning showing "7.9 GB", while exactly 8 GB gives none.
        if (system.TotalRamGb > 0 && system.TotalRamGb < 8)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Low RAM detected",
                Description = $"This PC has {system.TotalRamGb:0.##} GB RAM.",
                Recommendation = "Upgrade to at least 16 GB RAM for modern Windows, gaming, development, and multitasking."
            });
        }

        // Uptime is checked against a whole-days threshold: 13.9 days adds nothing, 14.2 days adds
        // an informational issue that shows "14".
        if (system.Uptime.TotalDays >= 14)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Info,
                Title = "Long system uptime",
                Description = $"The PC has been running for about {system.Uptime.TotalDays:0} days.",
                Recommendation = "Restart occasionally to clear stuck drivers, memory leaks, and pending updates."
            });
        }

        return issues;
    }

    /// <summary>
    /// Only drives that are ready and report a positive size are judged, so empty card readers or
    /// unreadable volumes never produce space warnings.
    /// </summary>
    private static List<HealthIssue> AnalyzeDisks(IReadOnlyList<DiskSnapshot> disks)
    {
        var issues = new List<HealthIssue>();

        foreach (var disk in disks.Where(d => d.IsReady && d.TotalSizeGb > 0))
        {
            // Thresholds are inclusive and checked from most to least severe: 5% free or less is
            // Critical, 5.1 to 15% is Warning, and above 15% adds nothing. A drive at 4% gets only
            // the Critical issue, never both.
            if (disk.FreeSpacePercent <= 5)
            {
                issues.Add(new HealthIssue
                {
                    Severity = HealthSeverity.Critical,
                    Title = $"Critically low disk space on {disk.Name}",
                    Description = $"{disk.Name} has only {disk.FreeSpaceGb:0.##} GB free out of {disk.TotalSizeGb:0.##} GB.",
                    Recommendation = "Free up disk space immediately. Low free space can cause app crashes, update failures, and unstable behavior."
                });
            }
            else if (disk.FreeSpacePercent <= 15)
            {
                issues.Add(new HealthIssue
                {
                    Severity = HealthSeverity.Warning,
                    Title = $"Low disk space on {disk.Name}",
                    Description = $"{disk.Name} has {disk.FreeSpaceGb:0.##} GB free out of {disk.TotalSizeGb:0.##} GB.",
                    Recommendation = "Clean temporary files, remove unused games/programs, or move large files to another drive."
                });
            }
        }

        return issues;
    }

    /// <summary>
    /// Every physical disk the scanner flagged becomes one issue. A health status containing
    /// "Unhealthy" in any letter case escalates it to Critical; every other flagged disk is a
    /// Warning.
    /// </summary>
    private static List<HealthIssue> AnalyzePhysicalDisks(IReadOnlyList<PhysicalDiskSnapshot> physicalDisks)
    {
        return physicalDisks
            .Where(d => d.IsWarning)
            .Select(d => new HealthIssue
            {
                Severity = d.HealthStatus.Contains("Unhealthy", StringComparison.OrdinalIgnoreCase) ? HealthSeverity.Critical : HealthSeverity.Warning,
                Title = $"Physical disk health warning: {d.FriendlyName}",
                Description = $"Health: {d.HealthStatus}. Operational: {d.OperationalStatus}. Media: {d.MediaType}. Bus: {d.BusType}. Reason: {d.WarningReason}",
                Recommendation = "Back up important data immediately. Check vendor SSD/HDD health software and consider replacing the drive if warnings persist."
            })
            .ToList();
    }

    /// <summary>
    /// Emits critical readings first, then warning readings, so the most severe temperature issues
    /// lead this section.
    /// </summary>
    private static List<HealthIssue> AnalyzeTemperatures(IReadOnlyList<TemperatureSnapshot> temperatures)
    {
        var issues = new List<HealthIssue>();

        issues.AddRange(temperatures
            .Where(t => t.IsCritical)
            .Select(t => new HealthIssue
            {
                Severity = HealthSeverity.Critical,
                Title = $"Critical temperature detected: {t.SensorName}",
                Description = $"{t.Source} reports {t.TemperatureCelsius:0.#}C. {t.StatusText}",
                Recommendation = "Check cooling immediately. Clean dust, verify fans, check GPU/CPU cooler mounting, airflow, fan curves, and thermal paste."
            }));

        // Excluding critical sensors here keeps a sensor that is flagged both warning and critical
        // from being reported twice.
        issues.AddRange(temperatures
            .Where(t => t.IsWarning && !t.IsCritical)
            .Select(t => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = $"High temperature detected: {t.SensorName}",
                Description = $"{t.Source} reports {t.TemperatureCelsius:0.#}C. {t.StatusText}",
                Recommendation = "Monitor under load. Improve airflow, fan curves, or cooling if this happens during gaming or stress tests."
            }));

        return issues;
    }

    /// <summary>
    /// Flags Windows Update only when a last successful install time is known; a missing time
    /// produces no issue at all.
    /// </summary>
    private static List<HealthIssue> AnalyzeWindowsUpdate(WindowsUpdateSnapshot update)
    {
        var issues = new List<HealthIssue>();

        if (update.LastSuccessfulUpdateTime != null)
        {
            // Age is measured against local time: an update 95 days ago gives a warning reading
            // "about 95 days ago", while 89 days gives nothing.
            var days = DateTime.Now - update.LastSuccessfulUpdateTime.Value;
            if (days.TotalDays >= 90)
            {
                issues.Add(new HealthIssue
                {
                    Severity = HealthSeverity.Warning,
                    Title = "Windows updates may be outdated",
                    Description = $"Last successful Windows Update installation was about {days.TotalDays:0} days ago.",
                    Recommendation = "Open Windows Update and check for pending security, cumulative, driver, or servicing stack updates."
                });
            }
        }

        return issues;
    }

    /// <summary>
    /// Reports the first ten driver or device problems in scanner order, all as Warnings; any
    /// further driver issues still count in BuildRootCauses, which sees the full list.
    /// </summary>
    private static List<HealthIssue> AnalyzeDrivers(IReadOnlyList<DriverIssueSnapshot> driverIssues)
    {
        return driverIssues
            .Take(10)
            .Select(driver => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = $"Driver/device issue detected: {driver.Name}",
                Description = $"Manufacturer: {driver.Manufacturer}. Status: {driver.Status}. Error: {driver.ConfigManagerErrorCode}. Reason: {driver.WarningReason}",
                Recommendation = "Open Device Manager, inspect this device, reinstall/update the driver, or disconnect faulty hardware if not needed."
            })
            .ToList();
    }

    /// <summary>
    /// Collapses suspicious files into at most eight clusters keyed by normalized folder, potential
    /// impact and suspicion confidence, so many similar hits in one folder become a single issue.
    /// </summary>
    private static List<HealthIssue> AnalyzeFileThreats(IReadOnlyList<FileThreatSnapshot> fileThreats)
    {
        var issues = new List<HealthIssue>();
        // Files are sorted by risk weight and newest modification time before grouping; GroupBy
        // keeps that order inside each cluster. The clusters are then reordered by their highest
        // risk weight and then by size. Key values are compared with ordinary case-sensitive
        // string equality, so "High" and "high" impacts form separate clusters.
        var grouped = fileThreats
            .Where(f => f.IsSuspicious)
            .OrderByDescending(f => GetFileThreatRiskWeight(f.RiskLevel))
            .ThenByDescending(f => f.ModifiedAt ?? DateTime.MinValue)
            .ToList()
            .GroupBy(f => new
            {
                Directory = NormalizeEvidenceDirectory(f.DirectoryPath),
                Impact = ValueOr(f.PotentialImpact, f.RiskLevel),
                Confidence = ValueOr(f.SuspicionConfidence, "Unknown")
            })
            .OrderByDescending(g => g.Max(f => GetFileThreatRiskWeight(f.RiskLevel)))
            .ThenByDescending(g => g.Count())
            .Take(8);

        // For example, three Medium-confidence files in the same Downloads folder with High impact
        // become one Warning titled "3 related suspicious file finding(s)", listing up to five
        // distinct file names.
        foreach (var cluster in grouped)
        {
            // The strongest member, by highest risk weight and then by newest modification time,
            // supplies the reason and recommendation for the whole cluster.
            var strongest = cluster
                .OrderByDescending(f => GetFileThreatRiskWeight(f.RiskLevel))
                .ThenByDescending(f => f.ModifiedAt ?? DateTime.MinValue)
                .First();

            var count = cluster.Count();
            // A cluster's confidence is a single value shared by all its members, so this flag
            // means every file in the cluster was rated "Low".
            var isLowConfidenceOnly = cluster.Key.Confidence.Equals("Low", StringComparison.OrdinalIgnoreCase);
            // Sample names are deduplicated ignoring case and limited to five, so a cluster of 40
            // copies of one file lists that name once.
            var uniqueSample = string.Join(", ", cluster.Select(f => f.FileName).Distinct(StringComparer.OrdinalIgnoreCase).Take(5));

            // A single file shows full detail only when its confidence is not Low; a lone
            // low-confidence file still goes to the grouped branch and becomes an Info note titled
            // "1 low-confidence suspicious file note(s)".
            if (count == 1 && !isLowConfidenceOnly)
            {
                issues.Add(new HealthIssue
                {
                    Severity = HealthSeverity.Warning,
                    Title = $"Suspicious file detected: {strongest.FileName}",
                    Description = $"Potential impact: {ValueOr(strongest.PotentialImpact, strongest.RiskLevel)}. Suspicion confidence: {ValueOr(strongest.SuspicionConfidence, "Unknown")}. Publisher: {ValueOr(strongest.Publisher, "Unknown")}. Product: {ValueOr(strongest.ProductName, "Unknown")}. Path: {strongest.FilePath}. Size: {strongest.SizeBytes} bytes. Reason: {strongest.Reason}",
                    Recommendation = strongest.Recommendation
                });
            }
            else
            {
                // Grouped clusters are Warnings that reuse the strongest file's recommendation,
                // unless all members are low-confidence; in that case they are downgraded to Info
                // with a fixed review-queue recommendation.
                issues.Add(new HealthIssue
                {
                    Severity = isLowConfidenceOnly ? HealthSeverity.Info : HealthSeverity.Warning,
                    Title = isLowConfidenceOnly ? $"{count} low-confidence suspicious file note(s)" : $"{count} related suspicious file finding(s)",
                    Description = $"Grouped by folder/impact/confidence to reduce duplicate noise. Folder: {cluster.Key.Directory}. Potential impact: {cluster.Key.Impact}. Suspicion confidence: {cluster.Key.Confidence}. Samples: {uniqueSample}. Strongest reason: {strongest.Reason}",
                    Recommendation = isLowConfidenceOnly
                        ? "Treat this as a review queue, not a confirmed threat. Check files you do not recognize, scan with Defender, and ignore known trusted downloads/build output."
                        : strongest.Recommendation
                });
            }
        }

        return issues;
    }

    /// <summary>
    /// Produces a stable folder label for grouping: environment variables are expanded, trailing
    /// backslashes removed, and a leading user-profile path is replaced with %USERPROFILE%. For
    /// example, C:\Users\sample\Downloads\ becomes %USERPROFILE%\Downloads when the profile is
    /// C:\Users\sample.
    /// </summary>
    private static string NormalizeEvidenceDirectory(string path)
    {
        // Blank paths all share one "Unknown folder" label, so files without a directory still
        // group together instead of forming separate clusters.
        if (string.IsNullOrWhiteSpace(path)) return "Unknown folder";
        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(path).TrimEnd('\\');
            // Both sides have trailing backslashes trimmed before the prefix test, so the slicing
            // below keeps the separator that follows the profile path.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\');
            if (!string.IsNullOrWhiteSpace(home) && expanded.StartsWith(home, StringComparison.OrdinalIgnoreCase))
                return "%USERPROFILE%" + expanded[home.Length..];
            return expanded;
        }
        catch
        {
            // Any failure during expansion falls back to the raw path, so grouping never aborts
            // the report.
            return path;
        }
    }

    /// <summary>
    /// Maps a risk label to a sort weight, ignoring case: Critical 4, High 3, Medium 2, Low 1; any
    /// other label, including an empty one, weighs 0 and sorts last.
    /// </summary>
    private static int GetFileThreatRiskWeight(string risk)
    {
        return risk.ToLowerInvariant() switch
        {
            "critical" => 4,
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0
        };
    }


    /// <summary>
    /// Reports up to ten suspicious malware artifacts, highest risk first, and separates self-test
    /// simulator output from other findings so test runs are not presented as real threats.
    /// </summary>
    private static List<HealthIssue> AnalyzeMalwareArtifacts(IReadOnlyList<MalwareArtifactSnapshot> artifacts)
    {
        var issues = new List<HealthIssue>();

        foreach (var artifact in artifacts
            .Where(a => a.IsSuspicious)
            .OrderByDescending(a => GetMalwareArtifactRiskWeight(a.RiskLevel))
            .Take(10))
        {
            // An artifact counts as self-test when its path contains one of the listed simulator
            // folder markers or its type text names a simulation or self-test; every comparison
            // ignores case.
            var isSelfTest = artifact.FilePath.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase)
                           || artifact.FilePath.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase)
                           || artifact.FilePath.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase)
                           || artifact.FilePath.Contains("AlleVexThreatSimulator", StringComparison.OrdinalIgnoreCase)
                           || artifact.FilePath.Contains("AlleVexSafeSimulator", StringComparison.OrdinalIgnoreCase)
                           || artifact.ArtifactType.Contains("Historical Simulator", StringComparison.OrdinalIgnoreCase)
                           || artifact.ArtifactType.Contains("Known Simulation", StringComparison.OrdinalIgnoreCase)
                           || artifact.ArtifactType.Contains("Self-test", StringComparison.OrdinalIgnoreCase);
            // Only artifacts that are not self-test and are rated High or Critical become
            // Warnings; Medium, Low, unrated and self-test items stay Info.
            var concreteArtifact = !isSelfTest
                                && (artifact.RiskLevel.Equals("High", StringComparison.OrdinalIgnoreCase)
                                 || artifact.RiskLevel.Equals("Critical", StringComparison.OrdinalIgnoreCase));
            // The title has three forms: self-test item, detected artifact for the Warning case,
            // or a plain note. The self-test description states an informational severity whatever
            // risk level the simulator emitted.
            issues.Add(new HealthIssue
            {
                Severity = concreteArtifact ? HealthSeverity.Warning : HealthSeverity.Info,
                Title = isSelfTest ? $"Self-test item artifact: {artifact.Name}"
                      : concreteArtifact ? $"Malware/simulator artifact detected: {artifact.Name}"
                      : $"Malware/simulator artifact note: {artifact.Name}",
                Description = isSelfTest
                    ? $"Classification: Known AlleVex self-test simulation. Emulated threat level: {artifact.RiskLevel}. Actual severity: Informational. Current danger: None. Type: {artifact.ArtifactType}. Path: {artifact.FilePath}. Reason: {artifact.Reason}"
                    : $"Type: {artifact.ArtifactType}. Risk: {artifact.RiskLevel}. Path: {artifact.FilePath}. Size: {artifact.SizeBytes} bytes. Reason: {artifact.Reason}",
                Recommendation = artifact.Recommendation
            });
        }

        return issues;
    }

    /// <summary>
    /// Same label-to-weight mapping as for file threats, used only to order artifacts before the
    /// ten-item cap: Critical 4 down to Low 1, others 0.
    /// </summary>
    private static int GetMalwareArtifactRiskWeight(string risk)
    {
        return risk.ToLowerInvariant() switch
        {
            "critical" => 4,
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Turns stored live-watch alerts into at most six issues, newest first.
    /// </summary>
    private static List<HealthIssue> AnalyzeSecurityWatchAlerts(IReadOnlyList<SecurityWatchAlertSnapshot> alerts)
    {
        // An alert qualifies while it is still active or if it was last seen within 24 hours of
        // now; an inactive alert last seen 30 hours ago is dropped.
        return alerts
            .Where(a => a.IsActive || DateTime.Now - a.LastSeen <= TimeSpan.FromHours(24))
            .OrderByDescending(a => a.LastSeen)
            .Take(6)
            .Select(a => new HealthIssue
            {
                Severity = a.Severity.Equals("Critical", StringComparison.OrdinalIgnoreCase) ? HealthSeverity.Critical : HealthSeverity.Warning,
                Title = "Live malware warning: " + a.ProcessName,
                Description = $"Last seen: {a.LastSeen:yyyy-MM-dd HH:mm:ss}. Seen {a.SeenCount} time(s). Path: {a.FilePath}. Parent: {a.ParentProcessName}. Reason: {a.Reason}",
                Recommendation = "Do not delete blindly. Open the file location, scan it with Defender, check its startup entry/service/task, and remove it only if you do not recognize or trust it."
            })
            .ToList();
    }

    /// <summary>
    /// Builds one Critical issue per distinct Defender detection, keyed by threat name and the
    /// resource path parsed from the message, keeping only the newest event of each pair and at
    /// most eight in total, newest first.
    /// </summary>
    private static List<HealthIssue> AnalyzeDefenderEvents(IReadOnlyList<EventLogSnapshot> events)
    {
        // Grouping on the parsed resource means repeated events for the same file and threat, as a
        // detection and its follow-up events would produce, collapse into a single issue.
        return events
            .Where(IsDefenderThreatEvent)
            .GroupBy(e => new { Name = ValueOr(e.AffectedAppName, "Microsoft Defender threat"), Resource = ExtractDefenderResource(e.Message) })
            .Select(g => g.OrderByDescending(e => e.TimeCreated).First())
            .OrderByDescending(e => e.TimeCreated)
            .Take(8)
            .Select(e =>
            {
                // Name and resource are recomputed from the chosen event with the same fallbacks
                // used in the group key, so the title matches the grouping.
                var threatName = ValueOr(e.AffectedAppName, "Microsoft Defender threat");
                var resource = ExtractDefenderResource(e.Message);
                var action = ExtractDefenderAction(e.Message);
                // Status only distinguishes messages containing the "No additional actions
                // required" phrase; anything else asks the user to review Protection history.
                var remediationClean = e.Message.Contains("No additional actions required", StringComparison.OrdinalIgnoreCase);

                return new HealthIssue
                {
                    Severity = HealthSeverity.Critical,
                    Title = "Defender confirmed threat: " + threatName,
                    Description = $"Detected: {e.TimeCreated:yyyy-MM-dd HH:mm:ss}. Event: {e.EventId}. Action: {ValueOr(action, "Unknown")}. Status: {(remediationClean ? "No additional actions required" : "Review Protection history")}. Resource: {ValueOr(resource, "Unavailable")}.",
                    Recommendation = "Open Windows Security Protection history, confirm the item is quarantined or removed, then run a Full scan and Microsoft Defender Offline scan if this was unexpected."
                };
            })
            .ToList();
    }

    /// <summary>
    /// Adds an elevation note when needed, then up to ten suspicious deep-persistence findings
    /// ordered by risk weight, separating old command-history evidence from live persistence.
    /// </summary>
    private static List<HealthIssue> AnalyzeDeepPersistence(IReadOnlyList<DeepPersistenceSnapshot> findings, bool isRunningAsAdministrator)
    {
        var issues = new List<HealthIssue>();

        // This note appears on every non-elevated run, even with no findings, because protected
        // locations may have been skipped.
        if (!isRunningAsAdministrator)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Info,
                Title = "AlleVex is not running as administrator",
                Description = "Some protected areas may be incomplete, including HKLM registry keys, Defender exclusions, WMI persistence, protected Event Logs, service paths, and system folders.",
                Recommendation = "For deep malware/persistence checks, run AlleVex as administrator."
            });
        }

        foreach (var finding in findings
            .Where(f => f.IsSuspicious)
            .OrderByDescending(f => GetDeepPersistenceRiskWeight(f.RiskLevel))
            .Take(10))
        {
            // A finding counts as historical command evidence when its type mentions PowerShell or
            // Command, or its reason mentions history; such findings always stay Info, even when
            // rated Critical.
            var isHistoricalCommand = finding.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase)
                                   || finding.Type.Contains("Command", StringComparison.OrdinalIgnoreCase)
                                   || finding.Reason.Contains("history", StringComparison.OrdinalIgnoreCase);
            // As with malware artifacts, only non-historical High or Critical findings become
            // Warnings; their titles and descriptions then show location and risk instead of the
            // historical wording.
            var concreteFinding = !isHistoricalCommand
                               && (finding.RiskLevel.Equals("High", StringComparison.OrdinalIgnoreCase)
                                || finding.RiskLevel.Equals("Critical", StringComparison.OrdinalIgnoreCase));

            issues.Add(new HealthIssue
            {
                Severity = concreteFinding ? HealthSeverity.Warning : HealthSeverity.Info,
                Title = isHistoricalCommand ? $"Historical command risk: {finding.Name}"
                      : concreteFinding ? $"Deep persistence finding: {finding.Name}"
                      : $"Deep persistence note: {finding.Name}",
                Description = isHistoricalCommand
                    ? $"Classification: Historical command risk. Current active evidence: None detected by this scan. Persistence created: Not detected unless a matching startup/service/task is also listed. Type: {finding.Type}. Command: {finding.Command}. Reason: {finding.Reason}"
                    : $"Type: {finding.Type}. Risk: {finding.RiskLevel}. Location: {finding.Location}. Command: {finding.Command}. Reason: {finding.Reason}",
                Recommendation = finding.Recommendation
            });
        }

        return issues;
    }

    /// <summary>
    /// Orders deep-persistence findings before the ten-item cap: Critical 4, High 3, Medium 2, Low
    /// 1; unknown labels weigh 0.
    /// </summary>
    private static int GetDeepPersistenceRiskWeight(string risk)
    {
        return risk.ToLowerInvariant() switch
        {
            "critical" => 4,
            "high" => 3,
            "medium" => 2,
            "low" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Converts six kinds of live-system evidence into issues. Each source keeps only suspicious
    /// items, collapses exact duplicates on an identifying key, keeps the first of each, and caps
    /// at six, so one noisy source cannot flood the list.
    /// </summary>
    private static List<HealthIssue> AnalyzeSecurity(
        IReadOnlyList<ProcessSnapshot> processes,
        IReadOnlyList<StartupEntrySnapshot> startupEntries,
        IReadOnlyList<ServiceSnapshot> services,
        IReadOnlyList<ScheduledTaskSnapshot> scheduledTasks,
        IReadOnlyList<NetworkConnectionSnapshot> networkConnections,
        IReadOnlyList<HostsEntrySnapshot> hostsEntries)
    {
        var issues = new List<HealthIssue>();

        // Processes are deduplicated by name, path and reason, so many instances of the same
        // executable for the same reason yield one issue.
        issues.AddRange(processes
            .Where(p => p.IsSuspicious)
            .GroupBy(p => new { p.Name, p.FilePath, p.SuspicionReason })
            .Select(g => g.First())
            .Take(6)
            .Select(p =>
            {
                // A process counts as a self-test simulator when its reason mentions
                // threat-simulation or its path contains a simulator folder marker; such processes
                // become Info with a stop-after-testing recommendation instead of a Warning.
                var isSelfTestProcess = p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase)
                                     || p.FilePath.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase)
                                     || p.FilePath.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase)
                                     || p.FilePath.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase);
                return new HealthIssue
                {
                    Severity = isSelfTestProcess ? HealthSeverity.Info : HealthSeverity.Warning,
                    Title = isSelfTestProcess ? "Self-test item process: " + p.Name : "Suspicious active process: " + p.Name,
                    Description = "Path: " + p.FilePath + ". Reason: " + p.SuspicionReason,
                    Recommendation = isSelfTestProcess ? "Self-test simulator process. Stop it after testing if you do not need it running." : "Verify publisher, file location, Defender scan result, and whether the app is expected. Do not delete blindly."
                };
            }));

        // Startup entries deduplicate on name, command and source; the same command registered in
        // two sources stays as two issues.
        issues.AddRange(startupEntries
            .Where(s => s.IsSuspicious)
            .GroupBy(s => new { s.Name, s.Command, s.Source })
            .Select(g => g.First())
            .Take(6)
            .Select(s => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Suspicious startup entry: " + s.Name,
                Description = $"Source: {s.Source}. Command: {s.Command}. Reason: {s.SuspicionReason}",
                Recommendation = "Verify this startup entry. Malware often uses startup persistence to return after reboot."
            }));

        // Services deduplicate on internal name, path and reason, but the title shows the display
        // name, so two issues can share a title.
        issues.AddRange(services
            .Where(s => s.IsSuspicious)
            .GroupBy(s => new { s.Name, s.FilePath, s.SuspicionReason })
            .Select(g => g.First())
            .Take(6)
            .Select(s => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Suspicious Windows service: " + s.DisplayName,
                Description = $"Service: {s.Name}. Start mode: {s.StartMode}. Path: {s.FilePath}. Reason: {s.SuspicionReason}",
                Recommendation = "Verify publisher and path before disabling. Do not remove system services blindly."
            }));

        // Tasks with the same name in different task folders, or with different arguments, remain
        // separate issues.
        issues.AddRange(scheduledTasks
            .Where(t => t.IsSuspicious)
            .GroupBy(t => new { t.TaskName, t.TaskPath, t.Command, t.Arguments })
            .Select(g => g.First())
            .Take(6)
            .Select(t => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Suspicious scheduled task: " + t.TaskName,
                Description = $"Path: {t.TaskPath}. Command: {t.Command} {t.Arguments}. Reason: {t.SuspicionReason}",
                Recommendation = "Verify this task. Malware frequently uses Scheduled Tasks for persistence."
            }));

        // Connections are keyed by process, remote endpoint and reason, so many local ports to the
        // same remote host and port collapse into one issue, showing the first connection's local
        // details.
        issues.AddRange(networkConnections
            .Where(n => n.IsSuspicious)
            .GroupBy(n => new { n.ProcessName, n.RemoteAddress, n.RemotePort, n.SuspicionReason })
            .Select(g => g.First())
            .Take(6)
            .Select(n => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Suspicious network connection: " + n.ProcessName,
                Description = $"{n.Protocol} {n.LocalAddress}:{n.LocalPort} -> {n.RemoteAddress}:{n.RemotePort}. PID: {n.ProcessId}. Reason: {n.SuspicionReason}",
                Recommendation = "Verify process path and whether the remote connection is expected."
            }));

        // Hosts entries deduplicate on address, host name and reason; the description shows the
        // host name first, followed by its mapped address.
        issues.AddRange(hostsEntries
            .Where(h => h.IsSuspicious)
            .GroupBy(h => new { h.IpAddress, h.HostName, h.SuspicionReason })
            .Select(g => g.First())
            .Take(6)
            .Select(h => new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Suspicious hosts file entry: " + h.HostName,
                Description = $"{h.HostName} -> {h.IpAddress}. Reason: {h.SuspicionReason}",
                Recommendation = "Review the hosts file. Malware can use it to block security updates or redirect domains."
            }));

        return issues;
    }

    /// <summary>
    /// Derives up to six issues from recent event-log entries: unexpected shutdowns, WHEA errors,
    /// display driver faults, storage faults, and two grouped crash summaries.
    /// </summary>
    private static List<HealthIssue> AnalyzeStabilityEvents(IReadOnlyList<EventLogSnapshot> events)
    {
        var issues = new List<HealthIssue>();

        // Event ids 41 and 6008 are counted from any provider here, while BuildRootCauses also
        // requires a matching Kernel-Power or EventLog provider, so the two counts can differ for
        // the same events.
        var unexpectedShutdowns = events.Where(e => e.EventId == 41 || e.EventId == 6008).ToList();
        if (unexpectedShutdowns.Count > 0)
        {
            // The newest event supplies the timestamp and reason shown. Severity escalates at two
            // events: one is a Warning, two or more are Critical with a higher-priority
            // recommendation.
            var latest = unexpectedShutdowns.OrderByDescending(e => e.TimeCreated).First();
            issues.Add(new HealthIssue
            {
                Severity = unexpectedShutdowns.Count >= 2 ? HealthSeverity.Critical : HealthSeverity.Warning,
                Title = unexpectedShutdowns.Count >= 2 ? "Repeated unexpected restarts/shutdowns detected" : "Unexpected restart/shutdown detected",
                Description = $"Found {unexpectedShutdowns.Count} unexpected restart/shutdown event(s) in the last 7 days. Latest: {latest.TimeCreated:yyyy-MM-dd HH:mm}. Reason: {latest.RiskReason}",
                Recommendation = unexpectedShutdowns.Count >= 2
                    ? "High priority: inspect PSU, power cables, temps, RAM/XMP, GPU driver, BIOS/chipset drivers, and motherboard stability."
                    : "If this repeats, focus on PSU, temps, GPU driver, RAM/XMP, undervolt/overclock, and wall/power stability."
            });
        }

        // An event counts as WHEA when its provider name contains WHEA or its id is one of the
        // three listed, whatever the provider; any match makes a single Critical issue.
        var wheaEvents = events.Where(e => e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase) || e.EventId is 18 or 19 or 47).ToList();
        if (wheaEvents.Count > 0)
        {
            var latest = wheaEvents.OrderByDescending(e => e.TimeCreated).First();
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Critical,
                Title = "Hardware-level WHEA errors detected",
                Description = $"Found {wheaEvents.Count} WHEA/hardware event(s) in the last 7 days. Latest: {latest.TimeCreated:yyyy-MM-dd HH:mm}.",
                Recommendation = "WHEA errors often mean hardware instability. Disable undervolts/overclocks/XMP temporarily, update BIOS/chipset, run memory tests, and stress test CPU/GPU."
            });
        }

        // Display issues match a Display provider or one of the listed driver names in the
        // message; three or more matching events make the issue Critical, one or two a Warning.
        var displayEvents = events.Where(e => e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase)
                                            || e.Message.Contains("display driver", StringComparison.OrdinalIgnoreCase)
                                            || e.Message.Contains("nvlddmkm", StringComparison.OrdinalIgnoreCase)
                                            || e.Message.Contains("amdwddmg", StringComparison.OrdinalIgnoreCase)
                                            || e.Message.Contains("atikmdag", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (displayEvents.Count > 0)
        {
            var latest = displayEvents.OrderByDescending(e => e.TimeCreated).First();
            issues.Add(new HealthIssue
            {
                Severity = displayEvents.Count >= 3 ? HealthSeverity.Critical : HealthSeverity.Warning,
                Title = "Display driver instability detected",
                Description = $"Found {displayEvents.Count} display/GPU driver event(s) in the last 7 days. Latest: {latest.TimeCreated:yyyy-MM-dd HH:mm}.",
                Recommendation = "Clean reinstall GPU driver with DDU, disable overlays, remove GPU OC/undervolt, monitor GPU temps, and test under graphics load."
            });
        }

        // Storage issues match disk or storage-controller providers or the two message phrases;
        // two or more events make the issue Critical. The same event may also count as a display
        // or WHEA event, since the filters are independent.
        var diskEvents = events.Where(e => e.ProviderName.Contains("Disk", StringComparison.OrdinalIgnoreCase)
                                         || e.ProviderName.Contains("storahci", StringComparison.OrdinalIgnoreCase)
                                         || e.ProviderName.Contains("stornvme", StringComparison.OrdinalIgnoreCase)
                                         || e.Message.Contains("bad block", StringComparison.OrdinalIgnoreCase)
                                         || e.Message.Contains("controller error", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (diskEvents.Count > 0)
        {
            var latest = diskEvents.OrderByDescending(e => e.TimeCreated).First();
            issues.Add(new HealthIssue
            {
                Severity = diskEvents.Count >= 2 ? HealthSeverity.Critical : HealthSeverity.Warning,
                Title = "Storage instability detected",
                Description = $"Found {diskEvents.Count} storage warning/error event(s) in the last 7 days. Latest: {latest.TimeCreated:yyyy-MM-dd HH:mm}.",
                Recommendation = "Back up important files, check SMART health, update chipset/storage drivers, and inspect SATA cables if using SATA drives."
            });
        }

        // Crash summaries are appended last, so they follow hardware-level findings in this
        // section.
        AddApplicationCrashIssues(issues, events);

        return issues;
    }

    /// <summary>
    /// Groups bugcheck records by code and name and emits at most six groups in the order each
    /// group first appears in the input; records without a bugcheck code are ignored.
    /// </summary>
    private static List<HealthIssue> AnalyzeBsodDumps(IReadOnlyList<BsodDumpSnapshot> bsodDumps)
    {
        var issues = new List<HealthIssue>();
        // Per group the newest record, with unknown times sorted last, supplies the category,
        // cause and recommendation, and the group size drives severity: one occurrence is a
        // Warning, two or more a Critical "Repeated BSOD".
        var crashGroups = bsodDumps
            .Where(b => !string.IsNullOrWhiteSpace(b.BugCheckCode))
            .GroupBy(b => new { b.BugCheckCode, b.BugCheckName })
            .Select(g => new
            {
                Latest = g.OrderByDescending(x => x.TimeCreated ?? DateTime.MinValue).First(),
                Count = g.Count()
            })
            .Take(6);

        foreach (var crash in crashGroups)
        {
            issues.Add(new HealthIssue
            {
                Severity = crash.Count >= 2 ? HealthSeverity.Critical : HealthSeverity.Warning,
                Title = crash.Count >= 2 ? $"Repeated BSOD detected: {crash.Latest.BugCheckName}" : $"BSOD detected: {crash.Latest.BugCheckName}",
                Description = $"BugCheck: {crash.Latest.BugCheckCode}. Count: {crash.Count}. Category: {crash.Latest.ProbableCategory}. Cause: {crash.Latest.ProbableCause}",
                Recommendation = crash.Latest.RecommendedAction
            });
        }

        return issues;
    }

    /// <summary>
    /// Adds up to two grouped issues, one for ordinary application crashes and one for .NET runtime
    /// crashes, each filtered to exclude this tool's own components.
    /// </summary>
    private static void AddApplicationCrashIssues(List<HealthIssue> issues, IReadOnlyList<EventLogSnapshot> events)
    {
        // An event qualifies by id 1000 or an Application Error provider; the same event can match
        // both conditions and still counts once, since this is a single Where filter.
        var appCrashEvents = events
            .Where(e => (e.EventId == 1000 || e.ProviderName.Contains("Application Error", StringComparison.OrdinalIgnoreCase))
                        && !IsAlleVexCrash(e))
            .ToList();

        AddGroupedCrashIssue(
            issues,
            appCrashEvents,
            "Application crashes detected",
            "Repeated application crashes can point to unstable software, bad drivers, missing runtimes, overlays, or memory/storage instability.");

        // The .NET filter is independent of the one above, so an event matching both rules is
        // counted in both summaries.
        var dotNetCrashEvents = events
            .Where(e => (e.EventId == 1026 || e.ProviderName.Contains(".NET Runtime", StringComparison.OrdinalIgnoreCase))
                        && !IsAlleVexCrash(e))
            .ToList();

        AddGroupedCrashIssue(
            issues,
            dotNetCrashEvents,
            ".NET runtime crashes detected",
            ".NET crashes usually point to a crashing C#/.NET app, launcher, overlay, or missing/corrupt runtime dependency.");
    }

    /// <summary>
    /// Keeps the scanner's own crashes out of the crash counts by searching the affected app name,
    /// the message and every event-data value, joined into one string, for any listed name,
    /// ignoring case.
    /// </summary>
    private static bool IsAlleVexCrash(EventLogSnapshot e)
    {
        // Joining with spaces lets a name match whether it appears in the app field, the message
        // or a data value; a name split across two fields does not match.
        var text = e.AffectedAppName + " " + e.Message + " " + string.Join(" ", e.EventData.Values);
        return new[] { "AlleVex.App", "AlleVex.MonitorService", "AlleVex.SessionAgent", "AlleVex", "AlleVex", "AlleVex", "ValidationWorker" }
            .Any(name => text.Contains(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Summarizes one set of crash events into a single issue whose severity depends on how
    /// concentrated the crashes are per app; an empty set adds nothing.
    /// </summary>
    private static void AddGroupedCrashIssue(List<HealthIssue> issues, IReadOnlyList<EventLogSnapshot> crashEvents, string title, string baseRecommendation)
    {
        if (crashEvents.Count == 0)
        {
            return;
        }

        // The newest event provides the "Latest" timestamp in the description.
        var latest = crashEvents.OrderByDescending(e => e.TimeCreated).First();
        // Apps are grouped by exact, case-sensitive name, and only the five most frequent are
        // kept; events without an extracted name are left out of these groups but still counted in
        // the total.
        var topApps = crashEvents
            .Where(e => !string.IsNullOrWhiteSpace(e.AffectedAppName))
            .GroupBy(e => e.AffectedAppName)
            .Select(g => new
            {
                AppName = g.Key,
                Count = g.Count()
            })
            .OrderByDescending(x => x.Count)
            .Take(5)
            .ToList();

        // For example, Game.exe crashing 4 times and Editor.exe once gives "Game.exe (4),
        // Editor.exe (1)".
        var topSummary = topApps.Count == 0
            ? "Affected app could not be extracted from Event Log."
            : string.Join(", ", topApps.Select(a => $"{a.AppName} ({a.Count})"));

        // With no extracted names the whole set is treated as one group, so four unnamed events
        // stay Info and five become Warning.
        var loudestGroup = topApps.Count == 0 ? crashEvents.Count : topApps.Max(a => a.Count);
        // Because groups are sorted by count before the five-item cap, any app that crashed at
        // least twice is always among the groups counted here.
        var repeatedGroups = topApps.Count(a => a.Count >= 2);
        // The result is Warning whenever some app repeats, any app reaches five crashes or the
        // total reaches twelve; only scattered one-off crashes stay Info. For example, three
        // different apps crashing once each is Info, while one app crashing twice is Warning.
        var severity =
            loudestGroup >= 5 || crashEvents.Count >= 12 ? HealthSeverity.Warning
            : (repeatedGroups > 0 ? HealthSeverity.Warning : HealthSeverity.Info);
        // When all named crashes come from a single app, its name is appended to the title, as in
        // "Application crashes detected: Game.exe".
        var displayTitle = topApps.Count == 1 ? $"{title}: {topApps[0].AppName}" : title;

        issues.Add(new HealthIssue
        {
            Severity = severity,
            Title = displayTitle,
            Description = $"Grouped application crash evidence. Found {crashEvents.Count} event(s) in the last 7 days across {topApps.Count} extracted app group(s). Latest: {latest.TimeCreated:yyyy-MM-dd HH:mm}. Top affected apps: {topSummary}",
            Recommendation = severity == HealthSeverity.Info
                ? "Treat this as software-specific context unless it repeats or correlates with system crashes. Update, repair, or reinstall the affected app first."
                : baseRecommendation + " Start by checking the top affected app(s), updating/reinstalling them, disabling overlays, and only escalate to hardware if it correlates with shutdowns, WHEA, BSODs, or monitoring spikes."
        });
    }

    /// <summary>
    /// Surfaces the correlation engine's output only when it is confident: a confidence of at least
    /// 70 is required for both the incident note and each cause.
    /// </summary>
    private static List<HealthIssue> AnalyzeCrashInvestigation(CrashInvestigationSnapshot crash)
    {
        var issues = new List<HealthIssue>();
        // The classified incident stays Info and quotes the first three observed facts, since it
        // describes what happened rather than a fault to fix.
        if (crash.PrimaryIncident != null && crash.PrimaryIncident.Confidence >= 70)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Info,
                Title = $"Crash incident classified: {crash.PrimaryIncident.IncidentType}",
                Description = crash.PrimaryIncident.Summary + " Findings: " + string.Join("; ", crash.ObservedFacts.Take(3)),
                Recommendation = "Review the Crash Investigation section. Treat this as a lead, not final proof."
            });
        }

        // At most three causes are reported, in the order the engine returned them, each as a
        // Warning whose recommendation is the engine's own conclusion.
        foreach (var cause in crash.CauseAssessments.Where(c => c.Confidence >= 70).Take(3))
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = $"Likely crash factor: {cause.Cause}",
                Description = $"Confidence: {cause.Confidence}%. Supporting evidence: {string.Join("; ", cause.SupportingEvidence.DefaultIfEmpty("No strong supporting evidence."))}. Evidence against: {string.Join("; ", cause.EvidenceAgainst.DefaultIfEmpty("None captured."))}",
                Recommendation = cause.Conclusion
            });
        }

        return issues;
    }

    /// <summary>
    /// Raises a Warning for RAM or GPU instability only when the matching confidence is 70 or more;
    /// a confidence of 69 adds nothing, while 70 lists the evidence joined with semicolons.
    /// </summary>
    private static List<HealthIssue> AnalyzeHardwareDiagnostics(HardwareDiagnosticsSnapshot hardware)
    {
        var issues = new List<HealthIssue>();
        if (hardware.RamInstabilityConfidence >= 70)
            issues.Add(new HealthIssue { Severity = HealthSeverity.Warning, Title = "RAM/XMP instability suspicion", Description = $"Confidence: {hardware.RamInstabilityConfidence}%. Evidence: {string.Join("; ", hardware.RamEvidence)}", Recommendation = "Run Windows Memory Diagnostic, MemTest86 or TestMem5. Temporarily disable XMP/EXPO for testing only; AlleVex will not change BIOS settings automatically." });
        if (hardware.GpuInstabilityConfidence >= 70)
            issues.Add(new HealthIssue { Severity = HealthSeverity.Warning, Title = "GPU driver/GPU instability suspicion", Description = $"Confidence: {hardware.GpuInstabilityConfidence}%. Evidence: {string.Join("; ", hardware.GpuEvidence)}", Recommendation = "Clean-install or roll back the GPU driver and reproduce with Monitoring Mode enabled." });
        return issues;
    }

    /// <summary>
    /// Returns a fresh descriptive list of six scan modes on every call; the entries are fixed text
    /// with Implemented set to true and are not derived from what this run actually executed.
    /// </summary>
    private static List<ScanModeSnapshot> BuildScanModes() => new()
    {
        new ScanModeSnapshot { Name = "Quick Health Scan", ExpectedDuration = "1-2 minutes", Implemented = true, IncludedChecks = "System summary, temperatures, storage, Defender, Device Manager, recent crashes, basic events, startup, active processes and basic persistence." },
        new ScanModeSnapshot { Name = "Crash Investigation", ExpectedDuration = "5-10 minutes", Implemented = true, IncludedChecks = "Incident classification, event timeline, WER/Reliability Monitor, dump location scan, LiveKernel-style evidence, driver correlation and confidence scoring." },
        new ScanModeSnapshot { Name = "Deep Hardware Scan", ExpectedDuration = "Variable", Implemented = true, IncludedChecks = "RAM module layout, BIOS, WHEA, CPU/GPU/storage/power-delivery indicators and safe Windows integrity command availability. Stress tests remain confirmation-only." },
        new ScanModeSnapshot { Name = "Security Scan", ExpectedDuration = "2-6 minutes", Implemented = true, IncludedChecks = "Suspicious files, active processes, persistence, Defender exclusions, command history, network connections, hosts file, active/historical/self-test item separation." },
        new ScanModeSnapshot { Name = "Malware Watch", ExpectedDuration = "Background", Implemented = true, IncludedChecks = "Monitor service watches running processes for temp-folder executables, fake system names, suspicious script commands and other high-signal runtime patterns." },
        new ScanModeSnapshot { Name = "Monitoring Mode", ExpectedDuration = "Background", Implemented = true, IncludedChecks = "Local bounded ring-buffer telemetry model with previous-session recovery. UI start/stop can call MonitoringModeService without destructive actions." }
    };

    /// <summary>
    /// Turns Defender and firewall state into issues. Availability problems are Info, disabled
    /// protections are Warning or Critical, and signature age adds at most one issue.
    /// </summary>
    private static List<HealthIssue> AnalyzeSecurityStatus(SecurityStatusSnapshot status)
    {
        var issues = new List<HealthIssue>();

        // When status cannot be read, the scanner's error text is shown if present, otherwise a
        // generic sentence, and the state is reported as unknown rather than on or off.
        if (!status.IsDefenderAvailable)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Info,
                Title = "Microsoft Defender status unavailable",
                Description = string.IsNullOrWhiteSpace(status.DefenderError)
                    ? "Windows did not expose Defender status."
                    : status.DefenderError,
                Recommendation = "Run as administrator and verify that the Microsoft Defender PowerShell provider is installed. Unavailable is not treated as ON or OFF."
            });
        }

        if (!status.IsFirewallAvailable)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Info,
                Title = "Windows Firewall status unavailable",
                Description = string.IsNullOrWhiteSpace(status.FirewallError)
                    ? "Windows did not expose firewall profile status."
                    : status.FirewallError,
                Recommendation = "Run as administrator and verify the NetSecurity provider. Unavailable is not treated as enabled."
            });
        }

        // Each protection flag is compared with == false, so a null (unknown) value never raises a
        // disabled issue; only an explicit false does.
        if (status.DefenderServiceEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Critical,
                Title = "Microsoft Defender service is disabled",
                Description = "The Microsoft Defender antivirus service appears to be disabled.",
                Recommendation = "Enable Microsoft Defender or confirm that another trusted antivirus is active."
            });
        }

        if (status.AntivirusEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Critical,
                Title = "Antivirus protection is disabled",
                Description = "Windows reports that antivirus protection is disabled.",
                Recommendation = "Enable antivirus protection immediately or install/verify a trusted antivirus solution."
            });
        }

        if (status.RealTimeProtectionEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Critical,
                Title = "Real-time protection is disabled",
                Description = "Microsoft Defender real-time protection appears to be turned off.",
                Recommendation = "Turn real-time protection back on unless you intentionally disabled it for a controlled reason."
            });
        }

        if (status.BehaviorMonitorEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Behavior monitoring is disabled",
                Description = "Defender behavior monitoring appears to be disabled.",
                Recommendation = "Behavior monitoring helps detect suspicious runtime activity. Consider enabling it."
            });
        }

        if (status.TamperProtectionEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Tamper Protection may be disabled",
                Description = "Microsoft Defender Tamper Protection appears to be disabled or unavailable.",
                Recommendation = "Open Windows Security and verify Tamper Protection is enabled."
            });
        }

        if (status.FirewallDomainEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Domain firewall profile is disabled",
                Description = "Windows reports that the Domain firewall profile is OFF.",
                Recommendation = "Enable the Domain firewall profile unless it is intentionally managed by an approved security product or policy."
            });
        }

        if (status.FirewallPrivateEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Warning,
                Title = "Private firewall profile is disabled",
                Description = "Windows reports that the Private firewall profile is OFF.",
                Recommendation = "Enable the Private firewall profile or document the approved replacement control."
            });
        }

        if (status.FirewallPublicEnabled == false)
        {
            issues.Add(new HealthIssue
            {
                Severity = HealthSeverity.Critical,
                Title = "Public firewall profile is disabled",
                Description = "Windows reports that the Public firewall profile is OFF.",
                Recommendation = "Enable the Public firewall profile before using untrusted networks."
            });
        }

        // Signature age is only judged when a timestamp exists, and the branches are exclusive: 10
        // days old gives a Warning, 14 or more a Critical, and under 7 nothing.
        if (status.AntivirusSignatureLastUpdated != null)
        {
            var days = DateTime.Now - status.AntivirusSignatureLastUpdated.Value;
            if (days.TotalDays >= 14)
            {
                issues.Add(new HealthIssue
                {
                    Severity = HealthSeverity.Critical,
                    Title = "Defender signatures are very outdated",
                    Description = $"Defender signatures were last updated about {days.TotalDays:0} days ago.",
                    Recommendation = "Update Windows Defender security intelligence immediately."
                });
            }
            else if (days.TotalDays >= 7)
            {
                issues.Add(new HealthIssue
                {
                    Severity = HealthSeverity.Warning,
                    Title = "Defender signatures are outdated",
                    Description = $"Defender signatures were last updated about {days.TotalDays:0} days ago.",
                    Recommendation = "Run Windows Update or update Defender security intelligence."
                });
            }
        }

        return issues;
    }

    /// <summary>
    /// Derives plain-language root-cause candidates from the raw scanner lists rather than from the
    /// issue list, so its counts cover every item, not only those that survived the per-section
    /// caps. Returns at least one entry because of the final fallback.
    /// </summary>
    private static List<RootCauseSnapshot> BuildRootCauses(
        IReadOnlyList<PhysicalDiskSnapshot> physicalDisks,
        IReadOnlyList<TemperatureSnapshot> temperatures,
        IReadOnlyList<DriverIssueSnapshot> driverIssues,
        IReadOnlyList<EventLogSnapshot> stabilityEvents,
        IReadOnlyList<BsodDumpSnapshot> bsodDumps,
        IReadOnlyList<FileThreatSnapshot> fileThreats,
        IReadOnlyList<MalwareArtifactSnapshot> malwareArtifacts,
        IReadOnlyList<DeepPersistenceSnapshot> deepPersistenceFindings,
        IReadOnlyList<ProcessSnapshot> processes,
        IReadOnlyList<StartupEntrySnapshot> startupEntries,
        IReadOnlyList<ServiceSnapshot> services,
        IReadOnlyList<ScheduledTaskSnapshot> scheduledTasks,
        SecurityStatusSnapshot securityStatus)
    {
        var findings = new List<RootCauseSnapshot>();

        // Only records with a bugcheck code count as real blue screens; the others are ignored
        // here, as in AnalyzeBsodDumps.
        var realBsods = bsodDumps.Where(b => !string.IsNullOrWhiteSpace(b.BugCheckCode)).ToList();
        if (realBsods.Count > 0)
        {
            // Picks the bugcheck group with the most records. OrderByDescending is stable, so on a
            // tie the group that appears first in the input wins. Two or more records give High
            // confidence, one gives Medium.
            var mostFrequentBugCheck = realBsods.GroupBy(b => new { b.BugCheckCode, b.BugCheckName, b.ProbableCategory })
                .Select(g => new
                {
                    g.Key.BugCheckCode,
                    g.Key.BugCheckName,
                    g.Key.ProbableCategory,
                    Count = g.Count(),
                    Latest = g.OrderByDescending(x => x.TimeCreated ?? DateTime.MinValue).First()
                })
                .OrderByDescending(x => x.Count)
                .First();

            findings.Add(new RootCauseSnapshot
            {
                Category = "Blue screen / bugcheck",
                Confidence = mostFrequentBugCheck.Count >= 2 ? "High" : "Medium",
                Summary = $"Detected {mostFrequentBugCheck.BugCheckName} ({mostFrequentBugCheck.BugCheckCode}).",
                Evidence = $"Found {mostFrequentBugCheck.Count} matching BSOD event(s). Category: {mostFrequentBugCheck.ProbableCategory}. Latest dump/event: {mostFrequentBugCheck.Latest.TimeCreated?.ToString("yyyy-MM-dd HH:mm") ?? "Unknown"}.",
                RecommendedAction = mostFrequentBugCheck.Latest.RecommendedAction
            });
        }

        // Unexpected shutdowns count here only when the id is paired with the expected provider,
        // so events with the same id from other providers are ignored.
        var unexpectedShutdownCount = stabilityEvents.Count(e =>
            (e.EventId == 41 && e.ProviderName.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase)) ||
            (e.EventId == 6008 && e.ProviderName.Contains("EventLog", StringComparison.OrdinalIgnoreCase)));

        // This WHEA count uses the provider name alone, without the extra event-id test used in
        // AnalyzeStabilityEvents.
        var wheaCount = stabilityEvents.Count(e => e.ProviderName.Contains("WHEA", StringComparison.OrdinalIgnoreCase));
        // Display instability ignores any event whose level contains "Information" and otherwise
        // matches a Display provider or known display driver text; three or more events give High
        // confidence.
        var displayEventCount = stabilityEvents.Count(e => !e.Level.Contains("Information", StringComparison.OrdinalIgnoreCase) && (
            e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("display driver", StringComparison.OrdinalIgnoreCase) ||
            (e.EventId == 4101 && e.ProviderName.Contains("Display", StringComparison.OrdinalIgnoreCase)) ||
            e.Message.Contains("ROOT\\DISPLAY", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("nvlddmkm", StringComparison.OrdinalIgnoreCase) ||
            e.Message.Contains("amdwddmg", StringComparison.OrdinalIgnoreCase)));

        var criticalTemps = temperatures.Where(t => t.IsCritical).ToList();
        var warningTemps = temperatures.Where(t => t.IsWarning).ToList();
        var failingDisks = physicalDisks.Where(d => d.IsWarning).ToList();

        // Files are split by confidence: anything not rated Low counts as concrete evidence, while
        // Low files are only listed as notes and never by themselves trigger the malware root
        // cause.
        var concreteSuspiciousFiles = fileThreats.Count(f => f.IsSuspicious && !f.SuspicionConfidence.Equals("Low", StringComparison.OrdinalIgnoreCase));
        var lowConfidenceFiles = fileThreats.Count(f => f.IsSuspicious && f.SuspicionConfidence.Equals("Low", StringComparison.OrdinalIgnoreCase));
        // Self-test artifacts are recognized here by simulator path markers; they feed the
        // self-test root cause only.
        var selfTestArtifacts = malwareArtifacts.Count(a => a.IsSuspicious
            && (a.FilePath.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase)
             || a.FilePath.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase)
             || a.FilePath.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase)
             || a.FilePath.Contains("AlleVexThreatSimulator", StringComparison.OrdinalIgnoreCase)
             || a.FilePath.Contains("AlleVexSafeSimulator", StringComparison.OrdinalIgnoreCase)));
        // Concrete artifacts exclude simulation and self-test types and Low risk; unlike
        // AnalyzeMalwareArtifacts, Medium-risk artifacts count here too.
        var concreteMalwareArtifacts = malwareArtifacts.Count(a => a.IsSuspicious
            && !a.ArtifactType.Contains("Historical Simulator", StringComparison.OrdinalIgnoreCase)
            && !a.ArtifactType.Contains("Known Simulation", StringComparison.OrdinalIgnoreCase)
            && !a.ArtifactType.Contains("Self-test", StringComparison.OrdinalIgnoreCase)
            && !a.RiskLevel.Equals("Low", StringComparison.OrdinalIgnoreCase));

        var selfTestProcesses = processes.Count(p => p.IsSuspicious && (p.SuspicionReason.Contains("threat-simulation", StringComparison.OrdinalIgnoreCase)
            || p.FilePath.Contains("AlleVex-SelfTest", StringComparison.OrdinalIgnoreCase)
            || p.FilePath.Contains("AlleVex_SafeThreatSimulator", StringComparison.OrdinalIgnoreCase)
            || p.FilePath.Contains("AlleVex_SafeMalwareSimulator", StringComparison.OrdinalIgnoreCase)));
        // Subtracting the self-test count from all suspicious processes leaves only non-simulator
        // processes as evidence.
        var suspiciousProcesses = processes.Count(p => p.IsSuspicious) - selfTestProcesses;
        var deepCommandNotes = deepPersistenceFindings.Count(f => f.IsSuspicious && (f.Type.Contains("PowerShell", StringComparison.OrdinalIgnoreCase) || f.Type.Contains("Command", StringComparison.OrdinalIgnoreCase) || f.Reason.Contains("history", StringComparison.OrdinalIgnoreCase)));
        // Deep-persistence findings that look like historical commands are removed, so only
        // current persistence counts toward the persistence total.
        var concreteDeepPersistence = deepPersistenceFindings.Count(f => f.IsSuspicious) - deepCommandNotes;
        // Startup entries, services and tasks are counted in full, without the deduplication or
        // six-item caps used in AnalyzeSecurity.
        var persistenceFindings = concreteDeepPersistence
            + startupEntries.Count(s => s.IsSuspicious)
            + services.Count(s => s.IsSuspicious)
            + scheduledTasks.Count(t => t.IsSuspicious);
        // Defender detections use the same event test as AnalyzeDefenderEvents, but every matching
        // event is counted here, with no grouping by threat and resource.
        var defenderThreatCount = stabilityEvents.Count(IsDefenderThreatEvent);

        // Two or more qualifying shutdowns give a High-confidence power-off cause, exactly one
        // gives Medium, and zero adds nothing.
        if (unexpectedShutdownCount >= 2)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Random power-off / no BSOD",
                Confidence = "High",
                Summary = "Repeated unexpected shutdowns were detected.",
                Evidence = $"{unexpectedShutdownCount} Kernel-Power/unexpected shutdown events were found in the recent event logs.",
                RecommendedAction = "Prioritize PSU, wall power, power cables, motherboard, CPU/GPU power spikes, RAM/XMP, overheating, and BIOS/chipset stability."
            });
        }
        else if (unexpectedShutdownCount == 1)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Random power-off / no BSOD",
                Confidence = "Medium",
                Summary = "One unexpected shutdown was detected.",
                Evidence = "Windows reported one unclean shutdown. One event can be accidental, but it matters if the user reports repeated black-screen/power-off behavior.",
                RecommendedAction = "If it happens again, check PSU, thermals, RAM/XMP, GPU driver, overclock/undervolt, and power cables first."
            });
        }

        // Any WHEA event, even one, yields a High-confidence hardware instability entry.
        if (wheaCount > 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Hardware instability",
                Confidence = "High",
                Summary = "WHEA hardware errors were detected.",
                Evidence = $"{wheaCount} WHEA or hardware-level event(s) found.",
                RecommendedAction = "Disable XMP/overclock/undervolt, update BIOS/chipset drivers, test RAM, and stress test CPU/GPU separately."
            });
        }

        // For example, two display events give a Medium-confidence GPU entry, and a third raises
        // it to High.
        if (displayEventCount > 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "GPU / display driver instability",
                Confidence = displayEventCount >= 3 ? "High" : "Medium",
                Summary = "Display driver instability was detected.",
                Evidence = $"{displayEventCount} display/GPU driver event(s) found.",
                RecommendedAction = "Clean install GPU driver using DDU, disable overlays, remove GPU overclock/undervolt, and monitor GPU temperature under load."
            });
        }

        // Any warning or critical sensor triggers this entry, and a critical reading raises
        // confidence to High. The evidence text lists only sensors flagged as warning.
        if (criticalTemps.Count > 0 || warningTemps.Count > 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Thermal problem",
                Confidence = criticalTemps.Count > 0 ? "High" : "Medium",
                Summary = criticalTemps.Count > 0 ? "Critical temperature readings were found." : "High temperature readings were found.",
                Evidence = string.Join("; ", warningTemps.Select(t => $"{t.SensorName}: {t.TemperatureCelsius:0.#}C")),
                RecommendedAction = "Clean dust, verify all fans, improve airflow, check cooler mounting, check thermal paste, and test under load."
            });
        }

        // Every physical disk flagged by the scanner is listed in the evidence, joined with
        // semicolons, with its health and operational status.
        if (failingDisks.Count > 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Storage health problem",
                Confidence = "High",
                Summary = "One or more physical disks reported warning/unhealthy status.",
                Evidence = string.Join("; ", failingDisks.Select(d => $"{d.FriendlyName}: {d.HealthStatus}/{d.OperationalStatus}")),
                RecommendedAction = "Back up data immediately and verify with vendor SSD/HDD tools."
            });
        }

        // Three or more driver issues give High confidence; the evidence quotes only the first
        // five.
        if (driverIssues.Count > 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Driver/device problem",
                Confidence = driverIssues.Count >= 3 ? "High" : "Medium",
                Summary = "Device Manager reported device or driver errors.",
                Evidence = string.Join("; ", driverIssues.Take(5).Select(d => $"{d.Name}: {d.WarningReason}")),
                RecommendedAction = "Open Device Manager, fix devices with warning icons, reinstall drivers, and disconnect faulty USB/peripherals for testing."
            });
        }

        // Low-confidence files and self-test items are left out of this sum, so they alone never
        // produce a malware root cause.
        var concerningIndicators = concreteSuspiciousFiles + concreteMalwareArtifacts + suspiciousProcesses + persistenceFindings + defenderThreatCount;
        var detectedSelfTestItems = selfTestProcesses + selfTestArtifacts;
        // The self-test entry appears only when simulator items are present and no other
        // concerning evidence exists; once real indicators appear, the malware entry below is used
        // instead.
        if (detectedSelfTestItems > 0 && concerningIndicators == 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Self-test item detected",
                Confidence = "High",
                Summary = "AlleVex detected the safe threat simulator and its active self-test artifacts.",
                Evidence = $"{detectedSelfTestItems} self-test item indicator(s) were detected. These are test findings, not confirmed real malware.",
                RecommendedAction = "Stop the simulator when finished and clean old Self-test folders if you no longer need the evidence."
            });
        }

        // The evidence string lists only non-zero counts, for example "1 medium/high-confidence
        // suspicious file(s), 2 low-confidence file note(s)"; low-confidence notes are included
        // only when some other indicator already triggered this entry.
        if (concerningIndicators > 0)
        {
            var evidence = new List<string>();
            if (concreteSuspiciousFiles > 0) evidence.Add($"{concreteSuspiciousFiles} medium/high-confidence suspicious file(s)");
            if (lowConfidenceFiles > 0) evidence.Add($"{lowConfidenceFiles} low-confidence file note(s)");
            if (concreteMalwareArtifacts > 0) evidence.Add($"{concreteMalwareArtifacts} malware/simulator artifact(s)");
            if (suspiciousProcesses > 0) evidence.Add($"{suspiciousProcesses} suspicious running process(es)");
            if (persistenceFindings > 0) evidence.Add($"{persistenceFindings} persistence/startup/service/task/deep indicator(s)");
            if (defenderThreatCount > 0) evidence.Add($"{defenderThreatCount} Microsoft Defender confirmed threat event(s)");

            // Category, summary and action follow one rule: persistence wins, then a
            // Defender-confirmed threat, then generic indicators. Confidence is High for any
            // persistence, two or more concrete artifacts or two or more processes; otherwise
            // Medium for a Defender event or more than one indicator; otherwise Low, as with a
            // single suspicious file.
            findings.Add(new RootCauseSnapshot
            {
                Category = persistenceFindings > 0 || services.Any(s => s.IsSuspicious) || scheduledTasks.Any(t => t.IsSuspicious)
                    ? "Possible suspicious files or malware persistence"
                    : (defenderThreatCount > 0 ? "Confirmed Microsoft Defender threat" : "Possible suspicious files or malware indicators"),
                Confidence = persistenceFindings > 0 || concreteMalwareArtifacts >= 2 || suspiciousProcesses >= 2 ? "High" : (defenderThreatCount > 0 || concerningIndicators > 1 ? "Medium" : "Low"),
                Summary = persistenceFindings > 0 || services.Any(s => s.IsSuspicious) || scheduledTasks.Any(t => t.IsSuspicious)
                    ? "Suspicious files/artifacts and persistence-style indicators were found."
                    : (defenderThreatCount > 0 ? "Microsoft Defender recorded a concrete malware detection/remediation event." : "Potential malware-style indicators were found, but no startup/service/task persistence was confirmed."),
                Evidence = string.Join(", ", evidence),
                RecommendedAction = persistenceFindings > 0 || services.Any(s => s.IsSuspicious) || scheduledTasks.Any(t => t.IsSuspicious)
                    ? "Verify file paths, publishers, hashes, running processes, artifacts and persistence locations. Run Defender Offline Scan and Malwarebytes if unsure."
                    : (defenderThreatCount > 0 ? "Review Windows Security Protection history, confirm quarantine/removal, then run a Full scan and Defender Offline Scan if unexpected." : "Review the detailed Security evidence first. Treat low-confidence file-only indicators as verification tasks, not confirmed malware.")
            });
        }

        // Any one of the three core protections explicitly reported off adds this High-confidence
        // entry; unknown (null) values do not, and the evidence prints each raw value.
        if (securityStatus.RealTimeProtectionEnabled == false ||
            securityStatus.DefenderServiceEnabled == false ||
            securityStatus.AntivirusEnabled == false)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "Security protection disabled",
                Confidence = "High",
                Summary = "Antivirus protection appears to be disabled.",
                Evidence = $"Defender service: {securityStatus.DefenderServiceEnabled}, AV: {securityStatus.AntivirusEnabled}, Real-time: {securityStatus.RealTimeProtectionEnabled}",
                RecommendedAction = "Re-enable protection immediately or confirm another trusted antivirus is active."
            });
        }

        // The fallback appears only when none of the checks above added an entry; crash-engine
        // assessments are appended later in CreateReportAsync and do not suppress it.
        if (findings.Count == 0)
        {
            findings.Add(new RootCauseSnapshot
            {
                Category = "No obvious root cause",
                Confidence = "Low",
                Summary = "No single strong root cause was found from available Windows signals.",
                Evidence = "No repeated shutdowns, BSODs, WHEA, disk health warnings, critical temperatures, major driver errors, or suspicious persistence were detected.",
                RecommendedAction = "If the PC still randomly dies, run stress tests while logging temperatures and power behavior. PSU, motherboard, RAM, or GPU transient load can still be the cause even without logs."
            });
        }

        return findings;
    }

    /// <summary>
    /// Computes a 0 to 100 score from issue severities: starting at 100, each Critical subtracts
    /// 10, each Warning 3, and Info subtracts nothing.
    /// </summary>
    private static int CalculateScore(IReadOnlyList<HealthIssue> issues)
    {
        var score = 100;

        foreach (var issue in issues)
        {
            score -= issue.Severity switch
            {
                HealthSeverity.Critical => 10,
                HealthSeverity.Warning => 3,
                HealthSeverity.Info => 0,
                _ => 0
            };
        }

        // Clamping bounds the result: 2 Critical and 5 Warning give 100 - 20 - 15 = 65, while 12
        // Critical would reach -20 and return 0.
        return Math.Clamp(score, 0, 100);
    }

    /// <summary>
    /// Treats null, empty and whitespace-only strings alike, returning the fallback; any other
    /// value is returned unchanged, including its surrounding spaces.
    /// </summary>
    private static string ValueOr(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// An event is treated as a Defender threat only when it comes from the Defender operational
    /// log or a provider named Windows Defender or Microsoft Defender, and its id is one of the
    /// four listed.
    /// </summary>
    private static bool IsDefenderThreatEvent(EventLogSnapshot e)
    {
        var isDefenderProvider = e.LogName.Equals("Microsoft-Windows-Windows Defender/Operational", StringComparison.OrdinalIgnoreCase)
                              || e.ProviderName.Contains("Windows Defender", StringComparison.OrdinalIgnoreCase)
                              || e.ProviderName.Contains("Microsoft Defender", StringComparison.OrdinalIgnoreCase);
        if (!isDefenderProvider) return false;

        // The provider check comes first, so an event from another provider with one of these ids
        // is never counted.
        return e.EventId is 1116 or 1117 or 1118 or 1119;
    }

    /// <summary>
    /// Takes the text between "Path:" and "Detection Origin:" in a Defender message, or the rest of
    /// the message when the end marker is missing.
    /// </summary>
    private static string ExtractDefenderResource(string message)
    {
        return ExtractBetween(message, "Path:", "Detection Origin:");
    }

    /// <summary>
    /// Takes the text between "Action:" and "Action Status:"; "Action Status:" does not contain
    /// "Action:", so the start search is not confused by it.
    /// </summary>
    private static string ExtractDefenderAction(string message)
    {
        return ExtractBetween(message, "Action:", "Action Status:");
    }

    /// <summary>
    /// Returns the trimmed text between the first case-insensitive match of startMarker and the
    /// next endMarker after it. A blank input or a missing start marker gives an empty string.
    /// </summary>
    private static string ExtractBetween(string value, string startMarker, string endMarker)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var start = value.IndexOf(startMarker, StringComparison.OrdinalIgnoreCase);
        if (start < 0) return "";
        // Moving past the marker excludes it from the result, and the end search starts here, so
        // an end marker that appears only before the start marker is ignored.
        start += startMarker.Length;
        var end = value.IndexOf(endMarker, start, StringComparison.OrdinalIgnoreCase);
        // For example, "Name: X Action: Quarantine Action Status: No additional actions required"
        // gives "Quarantine"; if the end marker is missing, everything after "Action:" is
        // returned, trimmed.
        return (end < 0 ? value[start..] : value[start..end]).Trim();
    }
}
