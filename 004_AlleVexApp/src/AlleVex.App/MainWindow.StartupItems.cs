/*
 * Handles the main window's startup-item and hardware-validation buttons. The disable and restore
 * handlers take the snapshot from the clicked button's Tag and ask for confirmation. They then
 * show progress in the status text, await the startup action service, refresh the disabled list
 * and report the result in a dialog. The hardware handler gathers test ids from the selected
 * categories and asks for extra approval before a combined CPU + GPU load. It then hands the ids
 * and consent text to StartHardwareValidationAsync.
 */
#pragma warning disable CA1416

using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using AlleVex.Core.Services;
using AlleVex.Core.Models;
using AlleVex.Core.HardwareValidation;
namespace AlleVex.App;

/// <summary>
/// Interaction logic for <c>MainWindow.xaml</c>
/// </summary>
public partial class MainWindow : Window
{
	private async void DisableStartupImpact_Click(object sender, RoutedEventArgs e)
	{
		// Clicks from anything other than a Button whose Tag holds a StartupImpactSnapshot are
		// ignored without feedback.
		if (!(sender is Button button) || !(button.Tag is StartupImpactSnapshot impact))
		{
			return;
		}
		// Only services and scheduled tasks get an extra warning, and it carries its own leading
		// blank lines, so other kinds add nothing to the dialog.
		string kindWarning = impact.ActionKind switch
		{
			"Service" => "\n\nThis is a Windows service. Disabling the wrong service can break app features, updaters, VPNs, game launchers, drivers, or hardware utilities.",
			"ScheduledTask" => "\n\nThis is a scheduled task. Disabling it can stop app updates or background maintenance.",
			_ => "",
		};
		if (MessageBox.Show($"Disable this startup item?\n\nName: {impact.Name}\nSource: {impact.Source}\n\n{impact.Reason}{kindWarning}", "Disable Startup Item", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			return;
		}
		StartupManagementStatusText.Text = "Disabling " + impact.Name + "...";
		StartupActionResult result = await _startupActionService.DisableAsync(impact);
		StartupManagementStatusText.Text = result.Message;
		// The list is refreshed after success and failure alike, so it reflects whatever state the
		// service left behind.
		RefreshDisabledStartupList();
		MessageBox.Show(result.Message, result.Success ? "Startup Item Disabled" : "Startup Action Failed", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
	}

	private async void HardwareStartSelected_Click(object sender, RoutedEventArgs e)
	{
		// Categories without test ids are dropped here, so they also never appear in the consent
		// text.
		List<HardwareCategoryOption> selectedOptions = SelectedHardwareOptions().Where(option => option.TestIds.Count > 0).ToList();
		// Ids shared by several categories run once; "cpu-load" and "CPU-Load" collapse to one
		// entry.
		List<string> testIds = selectedOptions.SelectMany(option => option.TestIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		if (testIds.Count == 0)
		{
			return;
		}
		bool combinedLoad = testIds.Contains("power-delivery-combined", StringComparer.OrdinalIgnoreCase);
		// Declining cancels the whole run, not only the combined test.
		if (combinedLoad && MessageBox.Show("The combined CPU + GPU test creates a high simultaneous load. AlleVex can only report instability indicators; it cannot prove that the PSU is defective.\n\nDo you explicitly approve the combined load?", "Explicit combined-load approval", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			return;
		}
		// With no selection the text "Quick" is parsed; if parsing fails, profile keeps the enum's
		// default value.
		Enum.TryParse((HardwareProfileComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Quick", out HardwareValidationProfile profile);
		string consentText = string.Join(Environment.NewLine, selectedOptions.Select(option => "- " + option.Label));
		bool allowStorageWrite = HardwareStorageWriteCheckBox.IsChecked == true;
		// The component list is empty because the tests to run are passed through testIds.
		await StartHardwareValidationAsync(profile, new List<HardwareComponent>(), "Selected Hardware Validation", consentText, allowStorageWrite, combinedLoad, testIds);
	}

	private async void RestoreStartupItem_Click(object sender, RoutedEventArgs e)
	{
		if (!(sender is Button button) || !(button.Tag is DisabledStartupActionSnapshot item))
		{
			return;
		}
		if (MessageBox.Show("Restore this startup item?\n\nName: " + item.Name + "\nSource: " + item.Source, "Restore Startup Item", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
		{
			return;
		}
		StartupManagementStatusText.Text = "Restoring " + item.Name + "...";
		StartupActionResult result = await _startupActionService.RestoreAsync(item);
		StartupManagementStatusText.Text = result.Message;
		RefreshDisabledStartupList();
		MessageBox.Show(result.Message, result.Success ? "Startup Item Restored" : "Startup Restore Failed", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Error);
	}
}
