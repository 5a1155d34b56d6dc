/*
 * Drives the settings side panel, the changelog popup, the hardware test selection summary and the
 * health scan button for the main window. Settings are applied straight to the system: a Task
 * Scheduler logon task, the current user's Run registry key, and the background monitor service.
 * After each change the panel re-reads that live state, and a flag stops those programmatic
 * checkbox updates from firing the change handlers again. The changelog popup opens once per
 * assembly version, tracked in a JSON state file under local app data, and the scan button streams
 * progress from the report service into the UI before applying the finished report.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Text.Json;
using AlleVex.Core.Models;
using AlleVex.Core.HardwareValidation;
using AlleVex.Core.Scanners;
using AlleVex.Core.Services;
using Microsoft.Win32;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns early until the hardware lab is initialized or while the text block is absent. Only
    /// options with at least one test id count as selected. Start is enabled only when something is
    /// selected and no validation run is active. The load line lists distinct descriptor loads, or
    /// option labels when no option has a descriptor. Durations are summed: descriptors of 90 s and
    /// 150 s give 240 s, shown as 00:04:00. A zero total shows the "varies" text instead.
    /// </summary>
    private void UpdateHardwareSelectionSummary()
    {
        if (!_hardwareLabInitialized || HardwareSelectedTestsText is null) return;
        var selected = SelectedHardwareOptions().Where(o => o.TestIds.Count > 0).ToList();
        HardwareStartSelectedButton.IsEnabled = selected.Count > 0 && _hardwareValidationCts is null;
        HardwareSelectedTestsText.Text = selected.Count == 0 ? "No tests selected." : string.Join(Environment.NewLine, selected.Select(o => "- " + o.Label));
        var descriptors = selected.Select(o => o.Descriptor).Where(d => d is not null).Cast<HardwareTestDescriptor>().ToList();
        var loads = descriptors.Count == 0 ? selected.Select(o => o.Label).ToArray() : descriptors.Select(d => d.EstimatedLoad).ToArray();
        var estimate = descriptors.Sum(d => d.EstimatedDuration.TotalSeconds);
        HardwareEstimatedLoadText.Text = "Estimated load: " + string.Join(" + ", loads.Distinct()) + " | Approximate test time: " + (estimate > 0 ? TimeSpan.FromSeconds(estimate).ToString(@"hh\:mm\:ss") : "varies by selected combined profile");
    }


    /// <summary>
    /// Reads the five combo boxes in a fixed order: CPU, RAM, GPU, power, disk. A missing or
    /// non-option selection becomes HardwareCategoryOption.None, so the list always has five
    /// entries.
    /// </summary>
    private List<HardwareCategoryOption> SelectedHardwareOptions()
    {
        return new[] { HardwareCpuComboBox, HardwareRamComboBox, HardwareGpuComboBox, HardwarePowerComboBox, HardwareDiskComboBox }
            .Select(b => b.SelectedItem as HardwareCategoryOption ?? HardwareCategoryOption.None)
            .ToList();
    }

    /// <summary>
    /// Loads the icon from the application's pack resource. Any failure is swallowed and the window
    /// keeps its default icon.
    /// </summary>
    private void TrySetWindowIcon()
    {
        try
        {
            Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Assets/AlleVex.ico", UriKind.Absolute));
        }
        catch
        {
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        OpenSettingsPanel();
    }

    private void LogoSettingsButton_Click(object sender, MouseButtonEventArgs e)
    {
        OpenSettingsPanel();
        // Marks the click handled so the mouse event stops routing to parent elements.
        e.Handled = true;
    }

    private void SettingsCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseSettingsPanel();
    }

    private void SettingsOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the dimmed backdrop itself closes the panel. Clicks that start inside
        // the panel have a different original source.
        if (ReferenceEquals(e.OriginalSource, SettingsOverlay))
        {
            CloseSettingsPanel();
        }
    }

    private void OpenSettingsPanel()
    {
        // Reads the live settings before the panel becomes visible, so it never shows stale
        // values. The backdrop then fades in over 150 ms while the panel slides 28 px in from the
        // right over 180 ms.
        RefreshSettingsUi();
        SettingsOverlay.Visibility = Visibility.Visible;
        SettingsOverlay.Opacity = 0;
        SettingsPanel.RenderTransform = new TranslateTransform(28, 0);
        SettingsOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
        SettingsPanel.RenderTransform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private void CloseSettingsPanel()
    {
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
        // Collapses the overlay only after the 120 ms fade finishes, so the fade stays visible.
        // The next open starts a new animation on the same property, replacing this one.
        fade.Completed += (_, _) => SettingsOverlay.Visibility = Visibility.Collapsed;
        SettingsOverlay.BeginAnimation(OpacityProperty, fade);
    }

    private void RefreshSettingsUi()
    {
        try
        {
            // Setting IsChecked below raises the checkboxes' Changed events. This flag makes those
            // handlers return early, so refreshing never re-applies a setting. The finally block
            // clears it even if a status query throws.
            _refreshingSettings = true;
            var serviceStatus = GetMonitorServiceStatus();
            var serviceStartType = GetMonitorServiceStartType();
            var appStartupEnabled = IsAppStartupEnabled();
            SettingsAppStartupCheckBox.IsChecked = appStartupEnabled;
            // Any start type text containing "Automatic", in any case, counts as autostart on.
            SettingsMonitorAutostartCheckBox.IsChecked = serviceStartType.Contains("Automatic", StringComparison.OrdinalIgnoreCase);
            SettingsAppStartupText.Text = appStartupEnabled
                ? "Enabled through Windows Task Scheduler. " + GetAppStartupCommandForDisplay()
                : "Disabled. The app will not open automatically when you sign in.";
            SettingsMonitorStatusText.Text = $"Service: {serviceStatus}. Start type: {serviceStartType}. Malware Watch runs through the background monitor service.";
            SettingsDataPathText.Text = MonitoringModeService.GetBaseFolder();
        }
        finally
        {
            _refreshingSettings = false;
        }
    }

    /// <summary>
    /// Applies the new checkbox value, then re-reads the real state. On failure the refresh also
    /// resets the checkbox to what the system actually reports.
    /// </summary>
    private void SettingsAppStartupCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_refreshingSettings) return;
        try
        {
            SetAppStartupEnabled(SettingsAppStartupCheckBox.IsChecked == true);
            RefreshSettingsUi();
            StatusText.Text = SettingsAppStartupCheckBox.IsChecked == true
                ? "AlleVex app startup task enabled."
                : "AlleVex app startup task disabled.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Unable to update app startup", MessageBoxButton.OK, MessageBoxImage.Error);
            RefreshSettingsUi();
        }
    }

    private void SettingsMonitorAutostartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_refreshingSettings) return;
        try
        {
            // Checking installs the service from the build. Unchecking prefers the service
            // executable's own --uninstall and falls back to deleting the service by name through
            // sc when no installed executable is found.
            if (SettingsMonitorAutostartCheckBox.IsChecked == true)
            {
                InstallMonitorServiceFromFreshBuild();
                StatusText.Text = "Background monitoring autostart enabled.";
            }
            else
            {
                var serviceExe = FindInstalledMonitorServiceExe();
                if (!string.IsNullOrWhiteSpace(serviceExe))
                {
                    RunProcess(serviceExe, "--uninstall", waitForExit: true);
                }
                else
                {
                    RunSc("delete", MonitorServiceName, waitForExit: true);
                }
                StatusText.Text = "Background monitoring autostart disabled.";
            }
            // Both views are refreshed because the monitoring page also shows service state.
            RefreshMonitoringUi();
            RefreshSettingsUi();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Unable to update monitoring autostart", MessageBoxButton.OK, MessageBoxImage.Error);
            RefreshSettingsUi();
        }
    }

    private void SettingsOpenDataFolderButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var path = MonitoringModeService.GetBaseFolder();
            // Creates the folder first so the shell has something to open on first use.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Unable to open data folder", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private void SettingsClearHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Reuses the monitoring page's clear logic, then refreshes so the settings panel reflects
        // the result.
        MonitoringClearButton_Click(sender, e);
        RefreshSettingsUi();
    }

    private void SettingsViewChangelogButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty previous version selects the plain "What's new" wording.
        ShowChangelogPanel(GetCurrentAppVersion(), string.Empty, autoOpened: false);
    }

    private void ChangelogCloseButton_Click(object sender, RoutedEventArgs e)
    {
        CloseChangelogPanel();
    }

    private void ChangelogOverlay_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, ChangelogOverlay))
        {
            CloseChangelogPanel();
        }
    }

    private void ShowChangelogIfNeeded()
    {
        try
        {
            var current = GetCurrentAppVersion();
            var state = ReadUiState();
            // Compared case-insensitively with the current version. A match means this version's
            // notes were already shown, so nothing opens.
            if (string.Equals(state.LastChangelogVersion, current, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ShowChangelogPanel(current, state.LastChangelogVersion, autoOpened: true);
            // The version is recorded only after the panel is shown. If writing fails, the catch
            // below swallows it and the popup opens again next launch.
            state.LastChangelogVersion = current;
            WriteUiState(state);
        }
        catch
        {
            // The popup is a convenience feature; never block scanning on it.
        }
    }

    private void ShowChangelogPanel(string version, string? previousVersion, bool autoOpened)
    {
        // An unknown version falls back to the first changelog entry. A blank previous version
        // gives the "What's new" heading; otherwise the text names both versions.
        var entry = FindChangelog(version) ?? ChangelogEntries.First();
        ChangelogTitleText.Text = string.IsNullOrWhiteSpace(previousVersion)
            ? $"What's new in v{entry.Version}"
            : $"Updated to v{entry.Version}";
        ChangelogVersionText.Text = string.IsNullOrWhiteSpace(previousVersion)
            ? $"AlleVex {entry.Version} - {entry.ReleaseDate}"
            : $"AlleVex moved from v{previousVersion} to v{entry.Version} - {entry.ReleaseDate}";
        ChangelogHighlightsList.ItemsSource = entry.Highlights;
        ChangelogOverlay.Visibility = Visibility.Visible;
        ChangelogOverlay.Opacity = 0;
        // The auto-opened popup starts 18 px low and the manual one 8 px low. Both slide up to
        // rest over 180 ms.
        ChangelogPanel.RenderTransform = new TranslateTransform(0, autoOpened ? 18 : 8);
        ChangelogOverlay.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(150)));
        ChangelogPanel.RenderTransform.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    private void CloseChangelogPanel()
    {
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(120));
        fade.Completed += (_, _) => ChangelogOverlay.Visibility = Visibility.Collapsed;
        ChangelogOverlay.BeginAnimation(OpacityProperty, fade);
    }

    private static ChangelogEntry? FindChangelog(string version)
    {
        // Case-insensitive match on the version string; returns null when no entry matches.
        return ChangelogEntries.FirstOrDefault(e => string.Equals(e.Version, version, StringComparison.OrdinalIgnoreCase));
    }

    private static string GetCurrentAppVersion()
    {
        var version = typeof(MainWindow).Assembly.GetName().Version;
        if (version is null || version.Major < 0 || version.Minor < 0 || version.Build < 0)
        {
            return FallbackChangelogVersion;
        }

        return $"{version.Major}.{version.Minor}.{version.Build}";
    }

    private static UiState ReadUiState()
    {
        // A missing file, malformed JSON or a null deserialization result all give a fresh
        // UiState, so reading never throws.
        try
        {
            var path = GetUiStatePath();
            if (!File.Exists(path))
            {
                return new UiState();
            }

            return JsonSerializer.Deserialize<UiState>(File.ReadAllText(path)) ?? new UiState();
        }
        catch
        {
            return new UiState();
        }
    }

    private static void WriteUiState(UiState state)
    {
        // Unlike reading, writing can throw; the caller catches it. The AlleVex folder under local
        // app data is created if absent.
        var path = GetUiStatePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static string GetUiStatePath()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlleVex", "ui-state.json");
    }

    private static bool IsAppStartupEnabled()
    {
        // An existing scheduled task counts as enabled. Otherwise a Run registry value mentioning
        // AlleVex also counts.
        var query = RunProcessHidden("schtasks.exe", $"/Query /TN \"{AppStartupTaskName}\"", 10);
        if (query.ExitCode == 0)
        {
            return true;
        }

        using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false);
        var value = runKey?.GetValue(AppRunValueName)?.ToString() ?? "";
        return !string.IsNullOrWhiteSpace(value) && value.Contains("AlleVex", StringComparison.OrdinalIgnoreCase);
    }

    private static void SetAppStartupEnabled(bool enabled)
    {
        // Opens the current user's Run key writable, creating it if absent.
        using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true) ??
                           Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);

        if (!enabled)
        {
            // Disabling removes both the task and the Run value. The task delete's result is
            // ignored, so a missing task is not an error.
            RunProcessHidden("schtasks.exe", $"/Delete /TN \"{AppStartupTaskName}\" /F", 20);
            runKey.DeleteValue(AppRunValueName, throwOnMissingValue: false);
            return;
        }

        var taskCommand = GetAppStartupExecutable();
        // Creates a logon task at the highest run level; /F overwrites an existing task with the
        // same name. The executable path is wrapped in escaped quotes so paths with spaces stay
        // one argument. A nonzero exit throws with the tool's output.
        var create = RunProcessHidden("schtasks.exe", $"/Create /TN \"{AppStartupTaskName}\" /SC ONLOGON /RL HIGHEST /F /TR \"\\\"{taskCommand}\\\"\"", 20);
        if (create.ExitCode != 0)
        {
            throw new InvalidOperationException("Windows could not create the startup task. " + create.Output);
        }

        // Once the task exists, the Run value is removed so only the task remains as a startup
        // entry.
        runKey.DeleteValue(AppRunValueName, throwOnMissingValue: false);
    }

    private static string GetAppStartupCommandForDisplay()
    {
        var display = $"Task: {AppStartupTaskName} -> \"{GetAppStartupExecutable()}\"";
        // Strings over 120 characters keep their last 117 characters behind "...", so the result
        // is exactly 120. A 150-character string keeps characters 33 to 149.
        return display.Length <= 120 ? display : "..." + display[^117..];
    }

    private static string GetAppStartupExecutable()
    {
        // Falls back from ProcessPath to the main module's file name, then to an empty string.
        var processPath = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "";
        var processDir = Path.GetDirectoryName(processPath) ?? "";
        var runtimeHost = Path.Combine(processDir, "run.exe");
        // A run.exe beside the running executable takes priority; otherwise the running
        // executable's own path is used.
        return File.Exists(runtimeHost) ? runtimeHost : processPath;
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabling the button keeps a second scan from starting while this one is awaited. Every
        // result list is cleared so no data from the previous scan stays on screen.
        ScanButton.IsEnabled = false;
        ScanButton.Content = "Scanning...";
        StatusText.Text = "Starting scan...";
        HealthScoreText.Text = "--/100";
        HealthScoreBar.Value = 0;
        ResetMetricCards();
        IssuesList.ItemsSource = null;
        InsightsList.ItemsSource = null;
        InsightActionPlanList.ItemsSource = null;
        InsightStartupImpactList.ItemsSource = null;
        InsightTimelineList.ItemsSource = null;
        InsightResourceSpikeList.ItemsSource = null;
        InsightNetworkNotesList.ItemsSource = null;
        DisabledStartupItemsList.ItemsSource = null;
        CrashCauseList.ItemsSource = null;
        CrashTimelineList.ItemsSource = null;
        CrashEvidenceList.ItemsSource = null;
        CrashNextStepsList.ItemsSource = null;
        CrashUnableList.ItemsSource = null;
        ResetCrashInvestigationPage();
        ResetStartupSelectionDetails();
        DiskList.ItemsSource = null;
        ServiceList.ItemsSource = null;
        DiskPageList.ItemsSource = null;
        PhysicalDiskPageList.ItemsSource = null;
        EventPageList.ItemsSource = null;
        NetworkPageList.ItemsSource = null;
        HostsPageList.ItemsSource = null;
        RootCauseList.ItemsSource = null;
        TemperatureList.ItemsSource = null;
        DriverIssueList.ItemsSource = null;
        ReportTextBox.Text = "";
        ScanProgressPanel.Visibility = Visibility.Visible;
        ScanProgressBar.Value = 0;
        ScanProgressTitleText.Text = "Starting scan...";
        ScanProgressDetailText.Text = "Preparing scanner modules...";

        try
        {
            // Progress<T> created here on the UI thread posts each callback back to it, so the
            // lambda can update controls directly.
            IProgress<ScanProgressSnapshot> progress = new Progress<ScanProgressSnapshot>(snapshot =>
            {
                StatusText.Text = $"{snapshot.Title} ({snapshot.Percent}%)";
                ScanProgressTitleText.Text = snapshot.Title;
                ScanProgressDetailText.Text = snapshot.Detail;
                ScanProgressBar.Value = snapshot.Percent;
            });

            _lastReport = await _healthReportService.CreateReportAsync(progress);
            ApplyReportToUi(_lastReport);
            ScanProgressTitleText.Text = "Scan complete";
            ScanProgressDetailText.Text = "Health report generated successfully.";
            ScanProgressBar.Value = 100;
            // Holds the completed state for 650 ms before the finally block hides the panel.
            await Task.Delay(650);
        }
        catch (Exception ex)
        {
            StatusText.Text = "Scan failed.";
            HealthScoreText.Text = "ERR";
            ScanProgressTitleText.Text = "Scan failed";
            ScanProgressDetailText.Text = ex.Message;
            MessageBox.Show(ex.ToString(), "AlleVex scan error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ScanButton.Content = "Run Scan";
            ScanButton.IsEnabled = true;
            // On failure the progress panel stays visible, so the error message remains shown
            // beside the ERR score.
            if (!HealthScoreText.Text.Equals("ERR", StringComparison.OrdinalIgnoreCase))
            {
                ScanProgressPanel.Visibility = Visibility.Collapsed;
            }
        }
    }
}
