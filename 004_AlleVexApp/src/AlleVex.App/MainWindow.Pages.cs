/*
 * Renders a HealthReport into the main window's pages, and handles page navigation, disabling and
 * restoring startup items, and the hardware-validation buttons. ApplyReportToUi is the hub: it
 * stores the report in _lastReport, binds every list and summary card, and hands the Insights and
 * Crash Review pages to their own fill methods. The startup actions await _startupActionService.
 * They then pass _lastReport back through _rootCauseService and re-render the whole UI so the
 * lists reflect the change; without a stored report only the disabled-items list is reloaded.
 * Navigation shows exactly one of nine page panels at a time, collapses the rest, and updates the
 * header and sidebar highlight.
 */
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using AlleVex.Core.Diagnostics;
using AlleVex.Core.Models;
using AlleVex.Core.HardwareValidation;
using Microsoft.Win32;
namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Single entry point that pushes a report into every page. The whole body is wrapped so a
    /// failure in any binding or text builder shows the full exception in a dialog instead of
    /// escaping to the caller. Bindings done before the failing step stay in place, and later ones
    /// keep their previous values.
    /// </summary>
    private void ApplyReportToUi(HealthReport report)
    {
        try
        {
            // Stored before any rendering, so the startup disable and restore handlers can rebuild
            // from this report even if a later step below throws.
            _lastReport = report;
            HealthScoreText.Text = $"{report.HealthScore}/100";
            HealthScoreBar.Value = report.HealthScore;
            StatusText.Text = $"Last scan: {report.CreatedAt:yyyy-MM-dd HH:mm:ss}";

            IssuesList.ItemsSource = BuildIssueRows(report);
            InsightsList.ItemsSource = report.DiagnosticInsights.DashboardCards;
            ApplyInsightsPage(report);
            // Lists are capped for display: 12 root causes, 20 temperatures, 30 driver issues, 50
            // physical disks and 100 hosts entries, each taken in report order; the report itself
            // is not trimmed.
            RootCauseList.ItemsSource = report.RootCauses.Take(12).ToList();
            TemperatureList.ItemsSource = report.Temperatures.Take(20).ToList();
            DriverIssueList.ItemsSource = report.DriverIssues.Take(30).ToList();
            // Both storage lists show only drives whose IsReady is true, so a drive that is not
            // ready is missing from the dashboard and the Storage page alike.
            DiskList.ItemsSource = report.Disks.Where(d => d.IsReady).ToList();
            DiskPageList.ItemsSource = report.Disks.Where(d => d.IsReady).ToList();
            PhysicalDiskPageList.ItemsSource = report.PhysicalDisks.Take(50).ToList();
            // Only services flagged IsSuspicious appear, and at most the first four in report
            // order.
            ServiceList.ItemsSource = report.Services.Where(s => s.IsSuspicious).Take(4).ToList();
            EventPageList.ItemsSource = BuildEventRows(report);
            ApplyCrashInvestigationPage(report);
            NetworkPageList.ItemsSource = BuildNetworkRows(report);
            HostsPageList.ItemsSource = report.HostsEntries.Take(100).ToList();
            ReportTextBox.Text = BuildFullReport(report);
            SystemInfoText.Text = BuildSystemInfo(report);
            UpdateMetricCards(report);
            UpdateSecurityCards(report);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.ToString(), "AlleVex UI render error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fills the Insights page from report.DiagnosticInsights: three status cards (trend, network,
    /// spikes), the action plan, startup impact, timeline and spike lists, and the network detail
    /// panel.
    /// </summary>
    private void ApplyInsightsPage(HealthReport report)
    {
        var insights = report.DiagnosticInsights;
        var trend = insights.Trend;
        var network = insights.NetworkSafety;

        // Without a previous scan the card reads "Baseline saved". Otherwise a non-negative delta
        // gets an explicit plus sign and a negative one carries its own minus: 5 gives "+5 score",
        // 0 gives "+0 score", -3 gives "-3 score".
        InsightTrendStatusText.Text = trend.HasPreviousScan
            ? $"{(trend.ScoreDelta >= 0 ? "+" : "")}{trend.ScoreDelta} score"
            : "Baseline saved";
        InsightTrendDetailText.Text = trend.HasPreviousScan
            ? $"{trend.Summary} New: {trend.NewCriticalIssues} critical, {trend.NewWarningIssues} warning. Resolved: {trend.ResolvedIssues}."
            : trend.Summary;

        // The card says "No red flags" only when suspicious connections and flagged hosts entries
        // together total zero; a single one of either switches it to "Review".
        InsightNetworkStatusText.Text = network.SuspiciousConnectionCount + network.SuspiciousHostsEntries == 0
            ? "No red flags"
            : "Review";
        InsightNetworkDetailText.Text =
            $"DNS {network.DnsServers.Count}, suspicious connections {network.SuspiciousConnectionCount}, hosts flags {network.SuspiciousHostsEntries}.";

        InsightSpikeStatusText.Text = insights.ResourceSpikes.Count == 0
            ? "None found"
            : $"{insights.ResourceSpikes.Count} found";
        // Lists at most the first three spikes as category and value joined by semicolons; any
        // further spikes are counted in the status card only.
        InsightSpikeDetailText.Text = insights.ResourceSpikes.Count == 0
            ? "Recent monitor samples did not cross spike thresholds."
            : string.Join("; ", insights.ResourceSpikes.Take(3).Select(s => $"{s.Category} {s.Value}"));

        InsightActionPlanList.ItemsSource = insights.ActionPlan;
        InsightStartupImpactList.ItemsSource = insights.StartupImpact;
        InsightTimelineList.ItemsSource = BuildInsightTimelineRows(insights);
        InsightResourceSpikeList.ItemsSource = BuildInsightSpikeRows(insights);
        // The disabled-items list and the selection details are refreshed here because every
        // re-render, including the one after a disable or restore, rebinds the startup impact
        // list. Without the reset, the details panel could still describe an item from the earlier
        // list.
        RefreshDisabledStartupList();
        ResetStartupSelectionDetails();

        InsightDnsText.Text = "DNS: " + (network.DnsServers.Count == 0 ? "Unknown" : string.Join(", ", network.DnsServers));
        InsightProxyText.Text = "Proxy: " + network.ProxySummary;
        InsightNetworkCountsText.Text =
            $"Suspicious connections: {network.SuspiciousConnectionCount} | Listening ports: {network.ListeningPortCount} | Hosts flags: {network.SuspiciousHostsEntries}";
        // An empty notes list is replaced by a single placeholder line so the list never renders
        // blank.
        InsightNetworkNotesList.ItemsSource = network.Notes.Count == 0
            ? new[] { "No network insight notes were generated." }
            : network.Notes;
    }

    /// <summary>
    /// Reads the items currently recorded as disabled from _startupActionService and materializes
    /// them once, so the bound list and the count in the status text come from the same read.
    /// </summary>
    private void RefreshDisabledStartupList()
    {
        var snapshots = _startupActionService.ReadDisabledItems().ToList();
        DisabledStartupItemsList.ItemsSource = snapshots;
        StartupManagementStatusText.Text = snapshots.Count == 0
            ? "Use Disable only for items you recognize as unwanted."
            : $"{snapshots.Count} item(s) disabled through Garreto. Restore is available below.";
    }

    /// <summary>
    /// Disables the selected startup impact item after confirmation. The button is locked and
    /// relabeled while the await runs, so a second click cannot start another disable. The finally
    /// block puts the original label back whether the call succeeds, reports failure or throws.
    /// </summary>
    private async void DisableStartupImpactButton_Click(object sender, RoutedEventArgs e)
    {
        if (InsightStartupImpactList.SelectedItem is not StartupImpactSnapshot impact)
        {
            MessageBox.Show("Select a startup item first.", "Startup cleanup", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmation = MessageBox.Show(
            $"Disable {impact.Name} from startup?\n\nSource: {impact.Source}\n\nGarreto will save the original value, disable it, then reread the same item to verify it is shown as disabled. The item can be restored from the Startup list below at any time.",
            "Disable startup item",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.OK)
            return;

        // Captured before the label changes, falling back to "Disable" if the content is null, so
        // the finally block can restore it.
        var priorText = DisableStartupImpactButton.Content?.ToString() ?? "Disable";
        DisableStartupImpactButton.IsEnabled = false;
        DisableStartupImpactButton.Content = "Disabling...";
        try
        {
            var result = await _startupActionService.DisableAsync(impact);
            // The UI is rebuilt before the result dialog, on success and failure alike. With a
            // stored report it goes through _rootCauseService.AddToReport and a full
            // ApplyReportToUi, which reloads the disabled list via ApplyInsightsPage; with no
            // report yet only the disabled list is reloaded.
            if (_lastReport is not null)
                ApplyReportToUi(_rootCauseService.AddToReport(_lastReport));
            else
                RefreshDisabledStartupList();

            if (result.Success)
            {
                MessageBox.Show(result.Message, "Startup item updated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(result.Message, "Startup item was not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the service or from the rebuild are shown under the same title as a
            // reported failure, with only the message text and no stack trace.
            MessageBox.Show(ex.Message, "Startup item was not changed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            DisableStartupImpactButton.IsEnabled = true;
            DisableStartupImpactButton.Content = priorText;
        }
    }

    /// <summary>
    /// Updates the details panel for the selected startup impact item, or resets it when nothing or
    /// a non-snapshot item is selected.
    /// </summary>
    private void InsightStartupImpactList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InsightStartupImpactList.SelectedItem is not StartupImpactSnapshot impact)
        {
            ResetStartupSelectionDetails();
            return;
        }

        // Protected takes precedence: an item that is both protected and CanDisable shows as
        // "Protected", and one that is neither shows as "Review only".
        var state = impact.IsProtected
            ? "Protected"
            : impact.CanDisable
                ? "Can disable"
                : "Review only";

        StartupSelectedTitleText.Text = $"{impact.Name} | {impact.Source} | {state}";
        StartupSelectedDetailText.Text = impact.Reason + "\nCommand: " + impact.Command;
        // Copy is enabled for any non-blank command. Open location is enabled only when
        // TryResolveCommandPath resolves a path; the path is discarded here and resolved again on
        // click.
        StartupCopyCommandButton.IsEnabled = !string.IsNullOrWhiteSpace(impact.Command);
        StartupOpenLocationButton.IsEnabled = TryResolveCommandPath(impact.Command, out _);
    }

    private void StartupCopyCommandButton_Click(object sender, RoutedEventArgs e)
    {
        // Selection and command are checked again at click time; with no selection or a blank
        // command the click does nothing.
        if (InsightStartupImpactList.SelectedItem is not StartupImpactSnapshot impact || string.IsNullOrWhiteSpace(impact.Command))
            return;

        Clipboard.SetText(impact.Command);
        StartupManagementStatusText.Text = $"Copied command for {impact.Name}.";
    }

    /// <summary>
    /// Opens Explorer with the resolved file selected. The path is quoted inside the /select
    /// argument so a path with spaces stays one argument. A command that no longer resolves makes
    /// the click a no-op, and launch errors are shown in a dialog rather than thrown.
    /// </summary>
    private void StartupOpenLocationButton_Click(object sender, RoutedEventArgs e)
    {
        if (InsightStartupImpactList.SelectedItem is not StartupImpactSnapshot impact ||
            !TryResolveCommandPath(impact.Command, out var path))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Could not open location", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Puts the details panel back to its prompt and turns off both action buttons, since they act
    /// on the current selection.
    /// </summary>
    private void ResetStartupSelectionDetails()
    {
        StartupSelectedTitleText.Text = "Select a startup item for details.";
        StartupSelectedDetailText.Text = "Protected items are shown as review-only. User apps can be disabled and restored from the list below.";
        StartupCopyCommandButton.IsEnabled = false;
        StartupOpenLocationButton.IsEnabled = false;
    }

    /// <summary>
    /// Fills the Crash Review page from report.CrashInvestigation: primary incident, top cause,
    /// evidence counts, a suggested next move, and the cause, timeline, evidence, next-step and
    /// unverifiable lists.
    /// </summary>
    private void ApplyCrashInvestigationPage(HealthReport report)
    {
        var crash = report.CrashInvestigation;
        var primary = crash.PrimaryIncident;
        // The top cause is the first assessment, in the list's own order, whose Confidence is
        // above zero; it is not necessarily the highest. Assessments at zero are never shown as
        // the cause.
        var topCause = crash.CauseAssessments.FirstOrDefault(c => c.Confidence > 0);

        // Confidence is shown as a percentage after the incident type; with no primary incident
        // both texts fall back to fixed wording.
        CrashPrimaryText.Text = primary is null ? "No incident" : $"{primary.IncidentType} ({primary.Confidence}%)";
        CrashPrimaryDetailText.Text = primary is null
            ? "No crash incident could be classified from available evidence."
            : primary.Summary;

        CrashTopCauseText.Text = topCause is null ? "Unknown" : $"{topCause.Cause} ({topCause.Confidence}%)";
        CrashTopCauseDetailText.Text = topCause?.Conclusion ?? "No likely cause exceeded the reporting threshold.";

        // The headline counts incidents only, while the detail line adds dumps, Reliability
        // records and the report's stability events.
        CrashEvidenceText.Text = $"{crash.Incidents.Count} incident(s)";
        CrashEvidenceDetailText.Text =
            $"{crash.DumpFiles.Count} dump(s), {crash.ReliabilityEvents.Count} Reliability record(s), {report.StabilityEvents.Count} stability event(s).";

        // A sudden power loss incident is the one case that can override the cause-driven next
        // move, and only when monitoring is not active.
        var hasUncertainReset = crash.Incidents.Any(i =>
            i.IncidentType == CrashIncidentType.SuddenPowerLoss);
        // Monitoring counts as active if any of three signs holds: it is configured, it has a
        // sample limit above zero, or a last sample before shutdown exists.
        var monitoringActive = report.Monitoring.IsConfigured || report.Monitoring.MaxSamples > 0 || report.Monitoring.LastSampleBeforeShutdown is not null;

        // Example: a SuddenPowerLoss incident with monitoring not configured, MaxSamples 0 and no
        // last sample gives "Enable Monitor". The same incident with MaxSamples 60 falls through
        // to the top cause name, or to "Watch" when there is none.
        CrashNextMoveText.Text = hasUncertainReset && !monitoringActive
            ? "Enable Monitor"
            : topCause?.Cause ?? "Watch";
        // Outside the power-loss case the detail is the first recommended step, or a fixed prompt
        // to rescan when the list is empty.
        CrashNextMoveDetailText.Text = hasUncertainReset && !monitoringActive
            ? "Rare no-BSOD resets need Monitoring Mode running before the next incident."
            : crash.RecommendedNextSteps.FirstOrDefault() ?? "Run another scan after the next incident so the timeline can be compared.";

        CrashCauseList.ItemsSource = BuildCrashCauseRows(crash);
        CrashTimelineList.ItemsSource = BuildCrashTimelineRows(crash);
        CrashEvidenceList.ItemsSource = BuildCrashEvidenceRows(crash);
        CrashNextStepsList.ItemsSource = BuildIntermittentCrashNextSteps(report);
        // An empty UnableToVerify list is shown as one placeholder line.
        CrashUnableList.ItemsSource = crash.UnableToVerify.Count == 0
            ? new[] { "No major evidence source was reported as unavailable." }
            : crash.UnableToVerify;
    }

    /// <summary>
    /// Returns the four crash summary cards to their pre-scan text; the lists on the page are left
    /// as they are.
    /// </summary>
    private void ResetCrashInvestigationPage()
    {
        CrashPrimaryText.Text = "No scan yet";
        CrashPrimaryDetailText.Text = "Run a scan to classify crash evidence.";
        CrashTopCauseText.Text = "Unknown";
        CrashTopCauseDetailText.Text = "Evidence-weighted cause will appear here.";
        CrashEvidenceText.Text = "--";
        CrashEvidenceDetailText.Text = "Events, dumps and Reliability Monitor records.";
        CrashNextMoveText.Text = "Monitor";
        CrashNextMoveDetailText.Text = "Keep Monitoring Mode enabled before the next random crash.";
    }

    /// <summary>
    /// Restores the selected disabled startup item after confirmation. While the await runs, the
    /// restore, disable and restore-point buttons are all locked, so no other startup or
    /// restore-point action can overlap it.
    /// </summary>
    private async void RestoreStartupItemButton_Click(object sender, RoutedEventArgs e)
    {
        if (DisabledStartupItemsList.SelectedItem is not DisabledStartupActionSnapshot item)
        {
            MessageBox.Show("Select a disabled startup item first.", "Startup restore",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirmation = MessageBox.Show(
            $"Restore {item.Name} to startup?\n\nSource: {item.Source}\n\nGarreto writes the saved original value back and verifies it by reading the item again.",
            "Restore startup item", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.OK)
            return;

        var priorText = RestoreStartupItemButton.Content?.ToString() ?? "Restore selected";
        RestoreStartupItemButton.IsEnabled = false;
        DisableStartupImpactButton.IsEnabled = false;
        // The restore-point button is relabeled for the duration, and in the finally block it is
        // reset to a fixed label rather than a captured one.
        CreateRestorePointButton.IsEnabled = false;
        RestoreStartupItemButton.Content = "Restoring...";
        CreateRestorePointButton.Content = "Creating restore point...";
        try
        {
            var result = await _startupActionService.RestoreAsync(item);
            // With a stored report, the rebuild chains two steps: AddToReport first, then
            // AddRestoreVerificationToReport with the restore's success flag, and the result is
            // rendered. Without a report only the disabled list is reloaded. As with disable, this
            // happens before the result dialog.
            if (_lastReport is not null)
                ApplyReportToUi(_rootCauseService.AddRestoreVerificationToReport(_rootCauseService.AddToReport(_lastReport), result.Success));
            else
                RefreshDisabledStartupList();

            // Title and icon follow result.Success, so a restore the service reports as failed
            // shows a warning without throwing.
            MessageBox.Show(result.Message, result.Success ? "Startup item restored" : "Startup item was not restored",
                MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Startup item was not restored", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // All three buttons are re-enabled here, even if the restore threw.
            RestoreStartupItemButton.IsEnabled = true;
            DisableStartupImpactButton.IsEnabled = true;
            CreateRestorePointButton.IsEnabled = true;
            RestoreStartupItemButton.Content = priorText;
            CreateRestorePointButton.Content = "Create Windows restore point";
        }
    }

    /// <summary>
    /// Each sidebar handler only delegates to the matching Show method.
    /// </summary>
    private void CoreButton_Click(object sender, RoutedEventArgs e)
    {
        ShowCorePage();
    }

    private void InsightsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowInsightsPage();
    }

    private void DisksButton_Click(object sender, RoutedEventArgs e)
    {
        ShowDisksPage();
    }

    private void EventsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowEventsPage();
    }

    private void CrashButton_Click(object sender, RoutedEventArgs e)
    {
        ShowCrashPage();
    }

    private void NetworkButton_Click(object sender, RoutedEventArgs e)
    {
        ShowNetworkPage();
    }

    private void MonitoringButton_Click(object sender, RoutedEventArgs e)
    {
        ShowMonitoringPage();
    }

    private void ReportsButton_Click(object sender, RoutedEventArgs e)
    {
        ShowReportsPage();
    }

    private void HardwareLabButton_Click(object sender, RoutedEventArgs e)
    {
        ShowHardwareLabPage();
    }

    /// <summary>
    /// Each Show method makes its own panel visible, collapses the other eight, sets the header
    /// text and highlights its sidebar button. A new page therefore needs a line in every one of
    /// these methods.
    /// </summary>
    private void ShowCorePage()
    {
        CorePage.Visibility = Visibility.Visible;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        // The Core page's title comes from AppRunValueName rather than a literal.
        PageTitleText.Text = AppRunValueName;
        PageSubtitleText.Text = "Local Windows health check for crashes, drivers, storage and startup entries";
        SetActiveSidebarButton(CoreButton);
    }

    private void ShowDisksPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Visible;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Storage";
        PageSubtitleText.Text = "Drive capacity, usage, and physical disk health";
        SetActiveSidebarButton(DisksButton);
    }

    private void ShowInsightsPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Visible;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Insights";
        PageSubtitleText.Text = "Startup cleanup, action plan, network notes and monitoring clues";
        SetActiveSidebarButton(InsightsButton);
    }

    private void ShowEventsPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Visible;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Events";
        PageSubtitleText.Text = "Recent Windows events that may explain crashes or driver problems";
        SetActiveSidebarButton(EventsButton);
    }

    private void ShowCrashPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Visible;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Crash Review";
        PageSubtitleText.Text = "Timeline and next steps for random shutdowns, BSODs and freezes";
        SetActiveSidebarButton(CrashButton);
    }

    private void ShowNetworkPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Visible;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Network";
        PageSubtitleText.Text = "Active connections and hosts file checks";
        SetActiveSidebarButton(NetworkButton);
    }

    private void ShowMonitoringPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Visible;
        ReportsPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Monitoring";
        PageSubtitleText.Text = "Background logging for problems that only happen sometimes";
        // Only this page refreshes its contents when shown; the other pages show whatever the last
        // ApplyReportToUi bound.
        RefreshMonitoringUi();
        SetActiveSidebarButton(MonitoringButton);
    }

    private void ShowHardwareLabPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        HardwareLabPage.Visibility = Visibility.Visible;
        ReportsPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Hardware Lab";
        PageSubtitleText.Text = "Optional CPU, RAM, GPU, disk and thermal checks";
        SetActiveSidebarButton(HardwareLabButton);
    }

    private void ShowReportsPage()
    {
        CorePage.Visibility = Visibility.Collapsed;
        InsightsPage.Visibility = Visibility.Collapsed;
        DisksPage.Visibility = Visibility.Collapsed;
        EventsPage.Visibility = Visibility.Collapsed;
        CrashPage.Visibility = Visibility.Collapsed;
        NetworkPage.Visibility = Visibility.Collapsed;
        MonitoringPage.Visibility = Visibility.Collapsed;
        ReportsPage.Visibility = Visibility.Visible;
        HardwareLabPage.Visibility = Visibility.Collapsed;
        PageTitleText.Text = "Reports";
        PageSubtitleText.Text = "Review the latest scan or reopen a saved archive";
        SetActiveSidebarButton(ReportsButton);
    }


    /// <summary>
    /// The quick check sends the Quick profile with an empty component list. The title and
    /// confirmation text are handed to StartHardwareValidationAsync, which receives them as its
    /// title and confirmation text.
    /// </summary>
    private async void HardwareQuickButton_Click(object sender, RoutedEventArgs e)
    {
        await StartHardwareValidationAsync(
            HardwareValidationProfile.Quick,
            new List<HardwareComponent>(),
            "Quick Validation",
            "This will run short CPU, RAM, storage, GPU compatibility and thermal telemetry checks. The PC may become slower briefly. The result does not automatically prove physical damage.");
    }

    /// <summary>
    /// The CPU and memory buttons use the Custom profile, each naming exactly one component.
    /// </summary>
    private async void HardwareCpuButton_Click(object sender, RoutedEventArgs e)
    {
        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent> { HardwareComponent.CpuCore },
            "CPU Validation",
            "This will run deterministic CPU calculations and verify their results. Close unsaved work before continuing.");
    }

    /// <summary>
    /// Same pattern as the CPU button, with SystemRam as the only component.
    /// </summary>
    private async void HardwareMemoryButton_Click(object sender, RoutedEventArgs e)
    {
        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent> { HardwareComponent.SystemRam },
            "Memory Validation",
            "This will allocate a safe portion of free RAM and verify deterministic memory patterns. It cannot test memory already used by Windows.");
    }
}
