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
using AlleVex.Core.Helpers;
using AlleVex.Core.HardwareValidation;
namespace AlleVex.App;

/// <summary>
/// Interaction logic for <c>MainWindow.xaml</c>
/// </summary>
public partial class MainWindow : Window
{
	private sealed partial class MainWindowFilters
	{
		internal static readonly MainWindowFilters Instance = new MainWindowFilters();

		internal bool HasTests(HardwareCategoryOption option)
		{
			return option.TestIds.Count > 0;
		}

		internal IEnumerable<string> GetTestIds(HardwareCategoryOption option)
		{
			return option.TestIds;
		}

		internal string FormatCategoryLabel(HardwareCategoryOption option)
		{
			return "- " + option.Label;
		}

		internal EventGroupCount<string, int> BuildKeyCount(IGrouping<string, EventLogSnapshot> g)
		{
			return new EventGroupCount<string, int>(g.Key, g.Count());
		}

		internal int SelectCount(EventGroupCount<string, int> g)
		{
			return g.Count;
		}

		internal bool HasAtLeastTwo(EventGroupCount<string, int> g)
		{
			return g.Count >= 2;
		}

		internal bool IsArtifactSuspicious(MalwareArtifactSnapshot a)
		{
			return a.IsSuspicious;
		}

		internal bool IsFileSuspicious(FileThreatSnapshot f)
		{
			return f.IsSuspicious;
		}
	}

	private async void DisableStartupImpact_Click(object sender, RoutedEventArgs e)
	{
		if (!(sender is Button button) || !(button.Tag is StartupImpactSnapshot startupImpactSnapshot))
		{
			return;
		}
		string text = startupImpactSnapshot.ActionKind switch
		{
			"Service" => "\n\nThis is a Windows service. Disabling the wrong service can break app features, updaters, VPNs, game launchers, drivers, or hardware utilities.",
			"ScheduledTask" => "\n\nThis is a scheduled task. Disabling it can stop app updates or background maintenance.",
			_ => "",
		};
		if (MessageBox.Show($"Disable this startup item?\n\nName: {startupImpactSnapshot.Name}\nSource: {startupImpactSnapshot.Source}\n\n{startupImpactSnapshot.Reason}{text}", "Disable Startup Item", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			return;
		}
		StartupManagementStatusText.Text = "Disabling " + startupImpactSnapshot.Name + "...";
		StartupActionResult result = await _startupActionService.DisableAsync(startupImpactSnapshot);
		StartupManagementStatusText.Text = result.Message;
		RefreshDisabledStartupList();
		MessageBox.Show(result.Message, result.Success ? "Startup Item Disabled" : "Startup Action Failed", MessageBoxButton.OK, result.Success ? MessageBoxImage.Asterisk : MessageBoxImage.Hand);
	}

	private async void HardwareStartSelected_Click(object sender, RoutedEventArgs e)
	{
		List<HardwareCategoryOption> selectedOptions = SelectedHardwareOptions().Where(MainWindowFilters.Instance.HasTests).ToList();
		List<string> testIds = selectedOptions.SelectMany(MainWindowFilters.Instance.GetTestIds).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
		if (testIds.Count == 0)
		{
			return;
		}
		bool combinedLoad = testIds.Contains("power-delivery-combined", StringComparer.OrdinalIgnoreCase);
		if (combinedLoad && MessageBox.Show("The combined CPU + GPU test creates a high simultaneous load. AlleVex can only report instability indicators; it cannot prove that the PSU is defective.\n\nDo you explicitly approve the combined load?", "Explicit combined-load approval", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
		{
			return;
		}
		Enum.TryParse((HardwareProfileComboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Quick", out HardwareValidationProfile profile);
		string resultRemarks = string.Join(Environment.NewLine, selectedOptions.Select(MainWindowFilters.Instance.FormatCategoryLabel));
		bool allowStorageWrite = HardwareStorageWriteCheckBox.IsChecked == true;
		await StartHardwareValidationAsync(profile, new List<HardwareComponent>(), "Selected Hardware Validation", resultRemarks, allowStorageWrite, combinedLoad, testIds);
	}

	private async void RestoreStartupItem_Click(object sender, RoutedEventArgs e)
	{
		if (!(sender is Button button) || !(button.Tag is DisabledStartupActionSnapshot disabledStartupActionSnapshot))
		{
			return;
		}
		if (MessageBox.Show("Restore this startup item?\n\nName: " + disabledStartupActionSnapshot.Name + "\nSource: " + disabledStartupActionSnapshot.Source, "Restore Startup Item", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
		{
			return;
		}
		StartupManagementStatusText.Text = "Restoring " + disabledStartupActionSnapshot.Name + "...";
		StartupActionResult result = await _startupActionService.RestoreAsync(disabledStartupActionSnapshot);
		StartupManagementStatusText.Text = result.Message;
		RefreshDisabledStartupList();
		MessageBox.Show(result.Message, result.Success ? "Startup Item Restored" : "Startup Restore Failed", MessageBoxButton.OK, result.Success ? MessageBoxImage.Asterisk : MessageBoxImage.Hand);
	}
}
