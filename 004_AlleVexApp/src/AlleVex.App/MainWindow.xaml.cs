/*
 * Holds the main window's behaviour. A five-second DispatcherTimer drives monitoring refreshes,
 * and a window-level wheel handler passes scrolling from a nested ScrollViewer to the one around
 * it. The Loaded handler runs startup in a fixed order: wait for idle, show the changelog, start
 * an update check without awaiting it, refresh the monitoring UI, fill the hardware lab, then open
 * any report archive passed to the constructor. The update check writes _availableRelease and the
 * download button reads it. Support ZIP saving runs on the thread pool with its button disabled.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AlleVex.Core;
using AlleVex.Core.HardwareValidation;
using AlleVex.Core.Models;
using AlleVex.Core.Services;
using Microsoft.Win32;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    private readonly HealthReportService _healthReportService = new();
    private readonly DiagnosticReportArchiveService _reportArchiveService = new();
    private readonly MonitoringModeService _monitoringModeService = new();
    private readonly StartupActionService _startupActionService = new();
    private readonly AlleVex.Core.Diagnostics.RootCauseService _rootCauseService = new();
    private readonly DispatcherTimer _monitoringTimer = new();
    /// <summary>
    /// Release from the most recent completed update check, or null. DownloadUpdateButton_Click
    /// reads it.
    /// </summary>
    private AppRelease? _availableRelease;
    /// <summary>
    /// Prevents overlapping update checks. It is set before the first await and cleared in finally,
    /// so a second request made while a check runs returns at once.
    /// </summary>
    private bool _checkingUpdates;
    private const string MonitorServiceName = "AlleVex.MonitorService";
    private const string LegacyMonitorServiceName = "BonzoHealth.MonitorService";
    private const string MonitorServiceExeName = "AlleVex.MonitorService.exe";
    private const string AppRunValueName = "AlleVex";
    private const string AppStartupTaskName = "AlleVex App";
    private const string FallbackChangelogVersion = "1.1.4";
    private CancellationTokenSource? _hardwareValidationCts;
    /// <summary>
    /// Set on the first InitializeHardwareLabAsync call, so the combo boxes are filled only once.
    /// </summary>
    private bool _hardwareLabInitialized;
    private readonly string? _startupReportArchivePath;
    private bool _refreshingSettings;
    private HealthReport? _lastReport;
    private readonly HardwareValidationCoordinator _hardwareValidationCoordinator = new();

    public MainWindow(string? startupReportArchivePath = null)
    {
        _startupReportArchivePath = startupReportArchivePath;
        InitializeComponent();
        TrySetWindowIcon();
        // Passing true for handledEventsToo lets the redirect also see wheel events that an inner
        // control has already marked handled.
        AddHandler(PreviewMouseWheelEvent, new MouseWheelEventHandler(RedirectMouseWheelFromNestedScrollViewer), true);
        _monitoringTimer.Tick += MonitoringTimer_Tick;
        _monitoringTimer.Interval = TimeSpan.FromSeconds(5);
        _monitoringTimer.Start();
        ShowCorePage();
        Loaded += async (_, _) =>
        {
            // Yielding at ApplicationIdle lets the window render before the startup work below
            // runs.
            await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            ShowChangelogIfNeeded();
            // Not awaited, so a slow network does not hold up the monitoring refresh or the
            // hardware lab. CheckForUpdatesAsync reports its own failures.
            _ = CheckForUpdatesAsync();
            RefreshMonitoringUi();
            await InitializeHardwareLabAsync();
            // Runs only after the hardware lab, including component detection, has finished,
            // because of the await above.
            OpenStartupReportArchive();
        };
    }

    /// <summary>
    /// When the wheel turns over a ScrollViewer nested inside another, this hands the scroll to the
    /// outer viewer once the inner one can move no further in that direction. For example, with the
    /// inner viewer at its bottom and the wheel turned down (Delta -120), CanScrollVertically
    /// returns false, so the outer offset grows by 120.
    /// </summary>
    private void RedirectMouseWheelFromNestedScrollViewer(object sender, MouseWheelEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source)
        {
            return;
        }

        var innerScrollViewer = FindVisualParent<ScrollViewer>(source);
        if (innerScrollViewer is null)
        {
            return;
        }

        // Starts from the inner viewer's parent, because FindVisualParent returns the element
        // itself when it already matches.
        var outerScrollViewer = FindVisualParent<ScrollViewer>(GetParent(innerScrollViewer));
        if (outerScrollViewer is null)
        {
            return;
        }

        if (CanScrollVertically(innerScrollViewer, e.Delta))
        {
            return;
        }

        // Marking the event handled keeps the inner viewer from also acting on this wheel turn.
        e.Handled = true;
        outerScrollViewer.ScrollToVerticalOffset(outerScrollViewer.VerticalOffset - e.Delta);
    }

    /// <summary>
    /// A positive or zero delta means up, so the viewer can move if it is below the top. A negative
    /// delta means down, so it needs room below the current offset. A viewer with no scrollable
    /// height returns false, which sends its wheel events to the outer viewer.
    /// </summary>
    private static bool CanScrollVertically(ScrollViewer scrollViewer, int wheelDelta)
    {
        if (scrollViewer.ScrollableHeight <= 0)
        {
            return false;
        }

        return wheelDelta >= 0
            ? scrollViewer.VerticalOffset > 0
            : scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight;
    }

    /// <summary>
    /// Tries the visual parent first and falls back to the logical parent, so the walk can continue
    /// upward from elements that are not Visuals. For those, VisualTreeHelper.GetParent throws
    /// InvalidOperationException, which is ignored here.
    /// </summary>
    private static DependencyObject? GetParent(DependencyObject? source)
    {
        if (source is null)
        {
            return null;
        }

        try
        {
            var visualParent = VisualTreeHelper.GetParent(source);
            if (visualParent is not null)
            {
                return visualParent;
            }
        }
        catch (InvalidOperationException)
        {
        }

        return LogicalTreeHelper.GetParent(source);
    }

    // The element itself or its nearest ancestor of type T.
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child is not null && child is not T)
        {
            child = GetParent(child);
        }

        return child as T;
    }

    /// <summary>
    /// Picks one message from the collector's JSON status file, in priority order: any recorded
    /// errors, then a check older than two minutes, then a pending backlog, otherwise active. For
    /// example, no errors and a CheckedAt three minutes ago gives the stale message whatever
    /// HasBacklog says. Missing properties, bad JSON or read failures all end in the catch message.
    /// </summary>
    private void RefreshEventEvidenceStatus()
    {
        try
        {
            var statusPath = Path.Combine(MonitoringModeService.GetMonitoringFolder(), "event-evidence-status.json");
            if (!File.Exists(statusPath))
            {
                EventEvidenceStatusText.Text = "Windows event evidence: no collector status yet. The monitoring service must be version 1.1.4 or later.";
                return;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(statusPath));
            var root = document.RootElement;
            var checkedAt = root.GetProperty("CheckedAt").GetDateTime();
            // Errors is read as an object whose property names are sources and whose values are
            // message strings.
            var errors = root.GetProperty("Errors").EnumerateObject().Select(error => error.Name + ": " + error.Value.GetString()).ToList();
            EventEvidenceStatusText.Text = errors.Count > 0
                ? "Windows event evidence needs attention: " + string.Join("; ", errors)
                : DateTime.Now - checkedAt > TimeSpan.FromMinutes(2)
                    ? $"Windows event evidence: collector status is stale ({checkedAt:HH:mm:ss})."
                    : root.GetProperty("HasBacklog").GetBoolean()
                        ? "Windows event evidence: recovering retained Windows events."
                        : $"Windows event evidence: active. Last checked {checkedAt:HH:mm:ss}.";
        }
        catch (Exception)
        {
            EventEvidenceStatusText.Text = "Windows event evidence: unable to read collector status.";
        }
    }

    private async Task CheckForUpdatesAsync()
    {
        if (_checkingUpdates)
        {
            return;
        }

        _checkingUpdates = true;
        CheckUpdatesButton.IsEnabled = false;
        UpdateStatusText.Text = "Checking shop.garreto.example...";
        try
        {
            // Falls back to 1.1.4 when the assembly carries no version, so the comparison still
            // has a value.
            var currentVersion = typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 1, 4);
            var result = await new AppUpdateService().CheckAsync(currentVersion);
            // If the window is no longer loaded after the await, the result is dropped without
            // touching its controls.
            if (!IsLoaded)
            {
                return;
            }
            _availableRelease = result.Release;
            UpdateStatusText.Text = result.Detail;
            // Only a Status of exactly "Available" shows the update and download buttons. Any
            // other status hides both.
            UpdateAvailableButton.Visibility = result.Status == "Available"
                ? Visibility.Visible
                : Visibility.Collapsed;
            UpdateAvailableButton.ToolTip = result.Detail;
            DownloadUpdateButton.Visibility = UpdateAvailableButton.Visibility;
        }
        catch (Exception)
        {
            UpdateStatusText.Text = "Could not check for updates. You can try again later.";
        }
        finally
        {
            _checkingUpdates = false;
            CheckUpdatesButton.IsEnabled = true;
        }
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync();
    }

    private void DownloadUpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a release is known and AppUpdateService.IsTrustedDownload accepts
        // its URI.
        if (_availableRelease is null || !AppUpdateService.IsTrustedDownload(_availableRelease.DownloadUri))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URI to the shell's default handler instead of starting it
            // as an executable.
            Process.Start(new ProcessStartInfo(_availableRelease.DownloadUri.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Could not open update download",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void SaveSupportZipButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"Garreto-Support-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = "Support ZIP (*.zip)|*.zip",
            DefaultExt = ".zip",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SaveSupportZipButton.IsEnabled = false;
        try
        {
            // Builds the bundle off the UI thread. Any exception from Save surfaces at this await
            // and is shown in the error box.
            await Task.Run(() =>
            {
                var baseFolder = MonitoringModeService.GetBaseFolder();
                new SupportBundleService().Save(baseFolder, dialog.FileName);
            });
            MessageBox.Show(
                this,
                "Support ZIP saved. It has not been uploaded. Any collection warnings are listed in support-manifest.json.",
                "Support ZIP",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Could not save support ZIP", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SaveSupportZipButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills each category box from the coordinator's catalog with None first, selects None
    /// everywhere, then awaits component detection and writes the CPU, RAM, GPU and disk summary. A
    /// detection failure only changes that text. The selection summary is refreshed in either case.
    /// </summary>
    private async Task InitializeHardwareLabAsync()
    {
        if (_hardwareLabInitialized)
        {
            return;
        }

        _hardwareLabInitialized = true;
        var tests = _hardwareValidationCoordinator.GetTestCatalog();

        // Category strings must match exactly; a test whose category matches none of these five
        // appears in no box.
        SetHardwareOptions(HardwareCpuComboBox, tests
            .Where(t => t.Category == "CPU")
            .Select(t => new HardwareCategoryOption(t.DisplayName, new[] { t.TestId }, t))
            .Prepend(HardwareCategoryOption.None));

        SetHardwareOptions(HardwareRamComboBox, tests
            .Where(t => t.Category == "RAM")
            .Select(t => new HardwareCategoryOption(t.DisplayName, new[] { t.TestId }, t))
            .Prepend(HardwareCategoryOption.None));

        // The GPU list offers one entry that runs every GPU test, followed by each test on its own.
        var gpuTests = tests.Where(t => t.Category == "GPU").ToList();
        // The combined GPU entry carries every GPU test id and has no single test definition, so
        // its third argument is null.
        SetHardwareOptions(HardwareGpuComboBox, new[]
        {
            HardwareCategoryOption.None,
            new HardwareCategoryOption(
                "GPU complete (compute/render + VRAM)",
                gpuTests.Select(t => t.TestId).ToArray(),
                null)
        }.Concat(gpuTests.Select(t => new HardwareCategoryOption(t.DisplayName, new[] { t.TestId }, t))));

        SetHardwareOptions(HardwarePowerComboBox, tests
            .Where(t => t.Category == "PSU/Power Delivery")
            .Select(t => new HardwareCategoryOption(t.DisplayName, new[] { t.TestId }, t))
            .Prepend(HardwareCategoryOption.None));

        SetHardwareOptions(HardwareDiskComboBox, tests
            .Where(t => t.Category == "Disks")
            .Select(t => new HardwareCategoryOption(t.DisplayName, new[] { t.TestId }, t))
            .Prepend(HardwareCategoryOption.None));

        // Index 0 is None in every list, so no test is selected at first.
        HardwareCpuComboBox.SelectedIndex = HardwareRamComboBox.SelectedIndex =
            HardwareGpuComboBox.SelectedIndex = HardwarePowerComboBox.SelectedIndex =
                HardwareDiskComboBox.SelectedIndex = 0;

        try
        {
            var baseline = await _hardwareValidationCoordinator.DetectComponentsAsync();
            var cpuName = baseline.Cpu.GetValueOrDefault("Name", "Unavailable");
            var gpuName = baseline.Gpu.GetValueOrDefault("Name", "Unavailable");
            // Part numbers are de-duplicated while the count covers every module. For example,
            // four identical modules read "4 module(s), " followed by one part number.
            var ram = baseline.MemoryModules.Count == 0 ? "Unavailable"
                : ($"{baseline.MemoryModules.Count} module(s), " +
                   string.Join(" / ", baseline.MemoryModules.Select(m => m.GetValueOrDefault("PartNumber", "Unknown")).Distinct()));
            var disks = baseline.StorageDevices.Count == 0 ? "Unavailable"
                : string.Join(" / ", baseline.StorageDevices.Select(d => d.GetValueOrDefault("Model", "Unknown")));
            HardwareDetectedComponentsText.Text =
                $"CPU: {cpuName}{Environment.NewLine}RAM: {ram}{Environment.NewLine}GPU: {gpuName}{Environment.NewLine}Disks: {disks}{Environment.NewLine}PSU: not directly identifiable through standard Windows read-only APIs.";
        }
        catch (Exception exception)
        {
            HardwareDetectedComponentsText.Text = "Component detection unavailable: " + exception.Message;
        }
        UpdateHardwareSelectionSummary();
    }

    /// <summary>
    /// The options are materialised into a list so the combo box holds fixed items instead of
    /// re-running the query, and each option's Label is shown.
    /// </summary>
    private static void SetHardwareOptions(ComboBox box, IEnumerable<HardwareCategoryOption> options)
    {
        box.DisplayMemberPath = "Label";
        box.ItemsSource = options.ToList();
    }

    /// <summary>
    /// Recomputes the selection summary whenever a box this handler is attached to changes
    /// selection.
    /// </summary>
    private void HardwareSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateHardwareSelectionSummary();
    }
}
