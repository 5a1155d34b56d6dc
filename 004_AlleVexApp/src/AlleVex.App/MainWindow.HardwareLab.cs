/*
 * Runs the main window's hardware validation lab and its report buttons. Each component button
 * builds a one-item component list and hands it to StartHardwareValidationAsync. That method asks
 * for consent and replaces the shared _hardwareValidationCts. It then derives options from the
 * profile, streams progress into the lab's status, log, warning and telemetry controls, and
 * finally writes a summary or an error. The Stop button cancels through that same field, and each
 * run's finally block clears the field only while it still holds that run's own source. The other
 * handlers show history, open the latest report, copy, save or open report archives, restyle the
 * sidebar and reset dashboard cards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AlleVex.Core.HardwareValidation;
using AlleVex.Core.Models;
using AlleVex.Core.Services;
using Microsoft.Win32;

namespace AlleVex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Answering No here does not abort: the run still happens with allowStorageWrite false, so
    /// this dialog picks the mode. StartHardwareValidationAsync then shows its own consent dialog,
    /// so the user sees two prompts.
    /// </summary>
    private async void HardwareStorageButton_Click(object sender, RoutedEventArgs e)
    {
        var allowWrite = MessageBox.Show(
            "Storage Validation is non-destructive by default.\n\nAllow a small bounded temporary write/read/verify/delete test file?\n\nChoose No for read/event-only validation.",
            "Storage Validation Consent",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) == MessageBoxResult.Yes;

        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent>
            {
                HardwareComponent.Storage,
            },
            "Storage Validation",
            "This will check storage health signals and Windows storage events. Temporary writes only run if you allowed them.",
            allowStorageWrite: allowWrite);
    }

    /// <summary>
    /// Like the other single-component buttons, this uses the Custom profile, so the options fall
    /// to the non-Quick, non-Extended values: 20 minutes, 1 repeat, 40% RAM and 50% VRAM.
    /// </summary>
    private async void HardwareGpuButton_Click(object sender, RoutedEventArgs e)
    {
        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent>
            {
                HardwareComponent.GpuCore,
            },
            "GPU Validation",
            "This checks whether a supported deterministic GPU validation backend is available. Unsupported GPU tests return Unable to verify instead of a false pass/fail.");
    }

    private async void HardwareVramButton_Click(object sender, RoutedEventArgs e)
    {
        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent>
            {
                HardwareComponent.GpuVram,
            },
            "VRAM Validation",
            "This checks whether a supported VRAM pattern/readback backend is available. Unsupported VRAM tests return Unable to verify instead of a false pass/fail.");
    }

    private async void HardwareThermalButton_Click(object sender, RoutedEventArgs e)
    {
        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent>
            {
                HardwareComponent.Thermal,
            },
            "Thermal Validation",
            "This reads available temperature/safety telemetry. Unavailable sensor values are stored as null, not zero.");
    }

    /// <summary>
    /// Declining here returns before the shared consent dialog is shown. Accepting passes
    /// allowCombinedPower true and still requires the general confirmation.
    /// </summary>
    private async void HardwarePowerButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Power Delivery investigation can require high combined load and cannot directly prove PSU failure.\n\nThis build will not run combined CPU/GPU load automatically. It will record an Unable to verify result unless a dedicated safe worker is available.\n\nContinue?",
            "Power Delivery Consent",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        await StartHardwareValidationAsync(
            HardwareValidationProfile.Custom,
            new List<HardwareComponent>
            {
                HardwareComponent.PowerDelivery,
            },
            "Power Delivery Investigation",
            "This investigation is conservative and will not claim PSU failure without comparative evidence.",
            allowCombinedPower: true);
    }

    private void HardwareHistoryButton_Click(object sender, RoutedEventArgs e)
    {
        // Asks for at most 10 runs and renders each as one line, separated by blank lines;
        // confidence has no decimals, so 87.6 shows as "88%".
        var history = _hardwareValidationCoordinator.ReadHistory(10);
        HardwareLabLogTextBox.Text = history.Count == 0
            ? "No validation history found."
            : string.Join(
                Environment.NewLine + Environment.NewLine,
                history.Select(run => $"{run.StartedAt:yyyy-MM-dd HH:mm} | {run.Profile} | {run.PrimaryClassification} | {run.OverallConfidence:0}% | {run.PrimaryAssessment}"));
    }

    private void HardwareOpenReportButton_Click(object sender, RoutedEventArgs e)
    {
        var path = _hardwareValidationCoordinator.GetLatestReportPath();
        // The path is checked for blank and for existence before launch; UseShellExecute true lets
        // Windows open the file with whatever application is associated with its extension.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            MessageBox.Show("No Hardware Validation Lab report exists yet.", AppRunValueName);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            UseShellExecute = true,
        });
    }

    private void HardwareStopButton_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional covers the case where no run is active. Cancellation is
        // cooperative: the awaited RunAsync ends through the OperationCanceledException handler
        // below, whose finally block also disables this button.
        _hardwareValidationCts?.Cancel();
        HardwareLabStatusText.Text = "Emergency stop requested by user.";
        HardwareStopButton.IsEnabled = false;
    }

    private async Task StartHardwareValidationAsync(
        HardwareValidationProfile profile,
        List<HardwareComponent> components,
        string displayName,
        string consentText,
        bool allowStorageWrite = false,
        bool allowCombinedPower = false,
        List<string>? selectedTestIds = null)
    {
        // Declining returns before any field or control is touched, so a validation already
        // running keeps going undisturbed.
        var result = MessageBox.Show(
            displayName + "\n\n" +
            consentText + "\n\n" +
            "AlleVex will stop the validation if safety limits, hardware errors, low disk space or user cancellation are detected.\n\n" +
            "Close unsaved work before continuing.\n\n" +
            "Continue?",
            "Hardware Validation Lab",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Starting a run cancels any earlier one, and the field now points at the new source. The
        // earlier run's finally block then sees a different source in the field and leaves the
        // Stop button and field alone.
        _hardwareValidationCts?.Cancel();
        var cancellation = new CancellationTokenSource();
        _hardwareValidationCts = cancellation;

        HardwareStopButton.IsEnabled = true;
        HardwareLabProgressBar.Value = 0;
        HardwareLabLogTextBox.Text = "";
        HardwareLabStatusText.Text = "Starting validation...";

        // Profile mapping: Quick gives 5 minutes, 1 repeat, 10% RAM and 25% VRAM. Extended gives
        // 20 minutes, 3 repeats, 40% and 50%. Every other profile, Custom included, gives 20
        // minutes, 1 repeat, 40% and 50%. A null selectedTestIds becomes an empty list.
        var options = new HardwareValidationOptions
        {
            Profile = profile,
            Components = components,
            SelectedTestIds = selectedTestIds ?? new List<string>(),
            DurationMinutes = profile == HardwareValidationProfile.Quick ? 5 : 20,
            RepeatCount = profile == HardwareValidationProfile.Extended ? 3 : 1,
            RamAllocationPercent = profile == HardwareValidationProfile.Quick ? 10 : 40,
            VramAllocationPercent = profile == HardwareValidationProfile.Quick ? 25 : 50,
            AllowStorageWriteTest = allowStorageWrite,
            AllowCombinedCpuGpuPowerTest = allowCombinedPower,
            RequireIsolatedWorker = true,
            WorkerTimeoutSeconds = 20,
            ConfigurationId = $"config-{DateTime.Now:yyyyMMdd-HHmmss}",
        };

        // Progress<T> captures the UI synchronization context when it is created here, so this
        // callback runs on the UI thread and may set controls directly.
        var progress = new Progress<HardwareTestProgress>(p =>
        {
            // Out-of-range percentages are clamped for the bar only: 104 fills it to 100, while
            // the status text below still prints 104%.
            HardwareLabProgressBar.Value = Math.Clamp(p.Percent, 0d, 100d);
            HardwareLabStatusText.Text = $"{p.DisplayName} - {p.Phase} - {p.Percent:0}%";
            HardwareLabLogTextBox.AppendText($"{DateTime.Now:HH:mm:ss} | {p.DisplayName} | {p.Phase} | {p.Message}{Environment.NewLine}");
            HardwareLabLogTextBox.ScrollToEnd();

            // A non-positive TotalChecks is shown as 0, for example "Completed checks: 3/0".
            HardwareCompletedChecksText.Text = $"Completed checks: {p.CompletedChecks}/{(p.TotalChecks > 0 ? p.TotalChecks : 0)}";
            HardwareWarningsText.Text = p.Warnings.Count == 0
                ? "Warnings: none"
                : "Warnings: " + string.Join(" | ", p.Warnings);

            // A report without telemetry leaves the previous telemetry line in place rather than
            // clearing it.
            if (p.Telemetry is not null)
            {
                HardwareLiveTelemetryText.Text =
                    $"CPU {FormatTelemetry(p.Telemetry.CpuUsagePercent, "%")} / {FormatTelemetry(p.Telemetry.CpuTemperatureC, "C")} | " +
                    $"GPU {FormatTelemetry(p.Telemetry.GpuUsagePercent, "%")} / {FormatTelemetry(p.Telemetry.GpuTemperatureC, "C")} | " +
                    $"Hotspot {FormatTelemetry(p.Telemetry.GpuHotspotC, "C")} | VRAM {FormatTelemetry(p.Telemetry.GpuMemoryJunctionC, "C")} | " +
                    $"NVMe {FormatTelemetry(p.Telemetry.NvmeTemperatureC, "C")} | RAM free {FormatTelemetry(p.Telemetry.SystemRamAvailableGb, " GB")}";
            }
        });

        try
        {
            // After RunAsync returns, the bar is forced to 100 regardless of the last percent that
            // was reported.
            var run = await _hardwareValidationCoordinator.RunAsync(options, progress, cancellation.Token);

            HardwareLabProgressBar.Value = 100;
            HardwareLabStatusText.Text = "Hardware validation complete.";
            HardwareLabSummaryText.Text =
                $"{run.PrimaryClassification} | Confidence {run.OverallConfidence:0}% | {run.PrimaryAssessment}";

            // Each result is one line holding its status, mismatch count, warning count and
            // limitation; the primary assessment is repeated after a blank line.
            HardwareLabLogTextBox.AppendText(
                Environment.NewLine +
                "Full results:" + Environment.NewLine +
                string.Join(Environment.NewLine, run.Results.Select(r =>
                    $"{r.DisplayName}: {r.Status}; verified mismatches {r.VerifiedMismatches}; warnings {r.WarningsDetail.Count}; {r.Limitation}")) +
                Environment.NewLine + Environment.NewLine +
                "Primary assessment:" + Environment.NewLine +
                run.PrimaryAssessment + Environment.NewLine);
        }
        catch (OperationCanceledException)
        {
            // This path is reached from the Stop button or from a newer run cancelling this one;
            // the summary text keeps its previous value.
            HardwareLabStatusText.Text = "Hardware validation cancelled.";
            HardwareLabLogTextBox.AppendText($"{DateTime.Now:HH:mm:ss} | Validation cancelled by user.{Environment.NewLine}");
        }
        catch (Exception ex)
        {
            // Any other exception is presented as a tool failure rather than a hardware result.
            // The full exception text goes to the log, and only the message goes to the dialog.
            HardwareLabStatusText.Text = "Internal Hardware Validation Lab error.";
            HardwareLabSummaryText.Text = "Internal tool failure. This must not be interpreted as hardware instability.";
            HardwareLabLogTextBox.AppendText(ex + Environment.NewLine);
            MessageBox.Show(ex.Message, "Hardware Validation Lab error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The source is disposed first, then compared by reference; the Stop button and field
            // are reset only when no newer run has replaced this one.
            cancellation.Dispose();
            // A validation started meanwhile owns the Stop button and _hardwareValidationCts now.
            if (_hardwareValidationCts == cancellation)
            {
                HardwareStopButton.IsEnabled = false;
                _hardwareValidationCts = null;
            }
            // Runs on success, cancellation and failure alike.
            UpdateHardwareSelectionSummary();
        }
    }

    private static string FormatTelemetry(double? value, string unit)
    {
        // The "0.#" format keeps at most one decimal, so 45.26 becomes "45.3C" and 40.0 becomes
        // "40C"; null becomes "Unavailable".
        return value.HasValue ? $"{value.Value:0.#}{unit}" : "Unavailable";
    }

    private void SetActiveSidebarButton(Button? activeButton)
    {
        // A fixed set of nine sidebar buttons; passing null marks all of them inactive.
        foreach (var button in new[] { CoreButton, InsightsButton, DisksButton, EventsButton, CrashButton, NetworkButton, MonitoringButton, HardwareLabButton, ReportsButton })
        {
            var isActive = ReferenceEquals(button, activeButton);
            button.Background = isActive ? ActiveSidebarBrush : InactiveSidebarBrush;
            button.Foreground = isActive ? ActiveTextBrush : InactiveTextBrush;
            // Foreground is set directly on each TextBlock inside the button, so text whose own
            // Foreground is set locally still follows the active or inactive state.
            SetTextBlockForeground(button, isActive ? ActiveTextBrush : InactiveTextBrush);
        }
    }

    private static void SetTextBlockForeground(DependencyObject parent, Brush brush)
    {
        // This is a depth-first walk of the visual tree, and it also descends into TextBlocks.
        // Before a template is applied the child count is zero, so nothing changes.
        var childCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childCount; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is TextBlock textBlock)
            {
                textBlock.Foreground = brush;
            }

            SetTextBlockForeground(child, brush);
        }
    }

    private void CopyReportButton_Click(object sender, RoutedEventArgs e)
    {
        // The check is on the text box contents, not on _lastReport, so any text shown there can
        // be copied.
        if (string.IsNullOrWhiteSpace(ReportTextBox.Text))
        {
            MessageBox.Show("No report available yet. Run a scan first.", AppRunValueName);
            return;
        }

        Clipboard.SetText(ReportTextBox.Text);
        MessageBox.Show("Report copied to clipboard.", AppRunValueName);
    }

    private void SaveReportArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        // Saving uses the _lastReport object, not the text shown in ReportTextBox.
        if (_lastReport is null)
        {
            MessageBox.Show("No report available yet. Run a scan first.", AppRunValueName);
            return;
        }

        // The default name uses local time to the second; AddExtension appends .bpdiag when the
        // user leaves it off.
        var dialog = new SaveFileDialog
        {
            FileName = $"AlleVex_{DateTime.Now:yyyyMMdd_HHmmss}.bpdiag",
            Filter = "Garreto diagnostic archive (*.bpdiag)|*.bpdiag",
            DefaultExt = ".bpdiag",
            AddExtension = true,
        };

        // ShowDialog returns bool?, and only true means confirmed; false or null cancels.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // Save failures are shown in a dialog instead of propagating out of the click handler.
            _reportArchiveService.Save(dialog.FileName, _lastReport);
            MessageBox.Show("Encrypted archive saved.", AppRunValueName);
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Could not save archive", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenReportArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Garreto diagnostic archive (*.bpdiag)|*.bpdiag",
            DefaultExt = ".bpdiag",
            CheckFileExists = true,
        };

        if (dialog.ShowDialog() == true)
        {
            OpenReportArchive(dialog.FileName);
        }
    }

    private void OpenStartupReportArchive()
    {
        // With no startup path this does nothing; otherwise the archive opens without the
        // confirmation dialog.
        if (string.IsNullOrWhiteSpace(_startupReportArchivePath))
        {
            return;
        }

        OpenReportArchive(_startupReportArchivePath, showConfirmation: false);
    }

    private void OpenReportArchive(string path, bool showConfirmation = true)
    {
        try
        {
            // The order is load, apply, then navigate. If Load throws, the UI is unchanged; if
            // ApplyReportToUi throws, the page is not switched. Either error is shown in a dialog.
            var report = _reportArchiveService.Load(path);
            ApplyReportToUi(report);
            ShowReportsPage();

            if (showConfirmation)
            {
                MessageBox.Show("Archive opened.", AppRunValueName);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show(exception.Message, "Could not open archive", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ResetMetricCards()
    {
        // Placeholders that are shown until new values are written.
        IssuesMetricText.Text = "--";
        DrivesMetricText.Text = "--";
        SecurityMetricText.Text = "--";
        ShutdownMetricText.Text = "--";
        CrashMetricText.Text = "--";
        WheaMetricText.Text = "--";

        DefenderStatusText.Text = "Checking...";
        RealTimeStatusText.Text = "Checking...";
        FirewallStatusText.Text = "Checking...";
        SignatureStatusText.Text = "Checking...";
    }
}
