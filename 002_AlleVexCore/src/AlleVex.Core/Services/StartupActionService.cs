/*
 * Disables and restores Windows startup items of three kinds: Run registry values, services and
 * scheduled tasks. It keeps a JSON history of what it disabled so each item can be put back.
 * DisableAsync checks the item, confirms the history store is readable, makes the kind-specific
 * change, then records a snapshot. RestoreAsync reverses the change from that snapshot and deletes
 * the record only after the reversal succeeds. Services and tasks are changed through sc.exe,
 * schtasks.exe and PowerShell run as child processes, and any failure comes back as an
 * unsuccessful StartupActionResult carrying the exception message.
 */
using System.Diagnostics;
using System.Text.Json;
using AlleVex.Core.Models;
using Microsoft.Win32;

namespace AlleVex.Core.Services;

public sealed class StartupActionService
{
    /// <summary>
    /// Indented output keeps the history file readable by hand; these options are used only when
    /// writing the store.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    /// <summary>
    /// Returns the history newest first for display. Unlike ReadStore, any failure, including a
    /// corrupt or locked file, yields an empty list, so the caller cannot tell an unreadable store
    /// from an empty one.
    /// </summary>
    public IReadOnlyList<DisabledStartupActionSnapshot> ReadDisabledItems()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return [];
            }

            var stored = JsonSerializer.Deserialize<List<DisabledStartupActionSnapshot>>(File.ReadAllText(StorePath)) ?? [];
            return stored.OrderByDescending(item => item.DisabledAt).ToList();
        }
        catch
        {
            return [];
        }
    }

    public async Task<StartupActionResult> DisableAsync(StartupImpactSnapshot item)
    {
        // Protected items are refused before any other check, even when they could otherwise be
        // disabled.
        if (item.IsProtected)
        {
            return new StartupActionResult
            {
                Success = false,
                Message = "Garreto marked this item as protected and will not disable it automatically."
            };
        }

        // All three of CanDisable, ActionKind and ActionTarget are required, because
        // DisableCoreAsync dispatches on the kind and each handler addresses the target.
        if (!item.CanDisable || string.IsNullOrWhiteSpace(item.ActionKind) || string.IsNullOrWhiteSpace(item.ActionTarget))
        {
            return new StartupActionResult
            {
                Success = false,
                Message = "This item cannot be disabled automatically yet."
            };
        }

        try
        {
            ReadStore(); // an unreadable history store fails here, before anything is disabled that it could not record
            var historyItem = await DisableCoreAsync(item);
            // Null means nothing was changed, so no history is written. This happens for an
            // unknown kind, an unparsable or missing Run key, or an empty value.
            if (historyItem is null)
            {
                return new StartupActionResult
                {
                    Success = false,
                    Message = "Windows did not report a startup item to disable."
                };
            }

            // History is written only after the change has succeeded, and it replaces any earlier
            // record with the same Id.
            AddOrUpdate(historyItem);
            return new StartupActionResult
            {
                Success = true,
                Message = $"Disabled '{item.Name}'. Run another scan to refresh the startup list."
            };
        }
        catch (Exception ex)
        {
            return new StartupActionResult
            {
                Success = false,
                Message = $"Could not disable '{item.Name}': {ex.Message}"
            };
        }
    }

    public async Task<StartupActionResult> RestoreAsync(DisabledStartupActionSnapshot item)
    {
        try
        {
            // The kind strings must match the ones DisableCoreAsync handles, since each case here
            // undoes its counterpart there.
            switch (item.ActionKind)
            {
                case "RegistryRun":
                    RestoreRunEntry(item);
                    break;
                case "Service":
                    // OriginalState holds the normalized start mode read before disabling; when it
                    // is empty, the service falls back to auto.
                    await ConfigureServiceAsync(item.ActionTarget, string.IsNullOrWhiteSpace(item.OriginalState) ? "auto" : item.OriginalState);
                    break;
                case "ScheduledTask":
                    await RunProcessAsync("schtasks.exe", "/Change", "/TN", item.ActionTarget, "/Enable");
                    break;
                default:
                    return new StartupActionResult
                    {
                        Success = false,
                        Message = "This disabled item has an unknown action type."
                    };
            }

            // This is reached only when the reversal did not throw, so a failed restore keeps its
            // record for another try.
            Remove(item.Id);
            return new StartupActionResult
            {
                Success = true,
                Message = $"Restored '{item.Name}'. Run another scan to refresh the startup list."
            };
        }
        catch (Exception ex)
        {
            return new StartupActionResult
            {
                Success = false,
                Message = $"Could not restore '{item.Name}': {ex.Message}"
            };
        }
    }

    private static async Task<DisabledStartupActionSnapshot?> DisableCoreAsync(StartupImpactSnapshot item)
    {
        // Any kind other than these three returns null, which DisableAsync reports as nothing to
        // disable.
        return item.ActionKind switch
        {
            "RegistryRun" => DisableRunEntry(item),
            "Service" => await DisableServiceAsync(item),
            "ScheduledTask" => await DisableScheduledTaskAsync(item),
            _ => null
        };
    }

    private static DisabledStartupActionSnapshot? DisableRunEntry(StartupImpactSnapshot item)
    {
        var target = ParseRunTarget(item.ActionTarget);
        if (target is null)
        {
            return null;
        }

        // The key is opened writable because the value is deleted here; a missing subkey means
        // there is nothing to disable.
        using var key = target.Value.Root.OpenSubKey(target.Value.SubKeyPath, writable: true);
        if (key is null)
        {
            return null;
        }

        // The value is read before it is deleted so its command line can be stored and written
        // back on restore.
        var originalValue = key.GetValue(target.Value.ValueName)?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(originalValue))
        {
            // An absent or blank value is treated as not found, so no empty command is recorded
            // for restore to write back.
            return null;
        }

        key.DeleteValue(target.Value.ValueName, throwOnMissingValue: false);
        // For Run entries the history Command is the registry data itself, not item.Command, and
        // no original state is needed.
        return CreateHistoryItem(item, originalValue, "");
    }

    private static async Task<DisabledStartupActionSnapshot?> DisableServiceAsync(StartupImpactSnapshot item)
    {
        // The start mode is queried before the change so RestoreAsync can put back manual rather
        // than always auto.
        var originalStartMode = await QueryServiceStartModeAsync(item.ActionTarget);
        await ConfigureServiceAsync(item.ActionTarget, "disabled");
        return CreateHistoryItem(item, item.Command, originalStartMode);
    }

    private static async Task<DisabledStartupActionSnapshot?> DisableScheduledTaskAsync(StartupImpactSnapshot item)
    {
        // Tasks are only toggled, so restore needs nothing but the task name and OriginalState
        // stays empty.
        await RunProcessAsync("schtasks.exe", "/Change", "/TN", item.ActionTarget, "/Disable");
        return CreateHistoryItem(item, item.Command, "");
    }

    private static void RestoreRunEntry(DisabledStartupActionSnapshot item)
    {
        var target = ParseRunTarget(item.ActionTarget);
        if (target is null)
        {
            throw new InvalidOperationException("The saved registry target is not valid.");
        }

        using var key = target.Value.Root.OpenSubKey(target.Value.SubKeyPath, writable: true);
        if (key is null)
        {
            throw new InvalidOperationException("The registry startup location no longer exists.");
        }

        // Writes the saved command back under the same value name as a plain string, overwriting
        // any value that now has that name.
        key.SetValue(target.Value.ValueName, item.Command, RegistryValueKind.String);
    }

    private static async Task<string> QueryServiceStartModeAsync(string serviceName)
    {
        // PowerShell prints the CIM StartMode text, such as Auto or Manual, which is then
        // normalized to sc.exe's vocabulary.
        var result = await RunProcessAsync(
            "powershell.exe",
            "-NoProfile",
            "-ExecutionPolicy",
            "Bypass",
            "-Command",
            $"(Get-CimInstance Win32_Service -Filter 'Name=''{EscapePowerShellString(serviceName)}''').StartMode");
        return NormalizeServiceStartMode(result.Output.Trim());
    }

    private static Task ConfigureServiceAsync(string serviceName, string startMode)
    {
        // Normalizing here maps both CIM and sc.exe forms to sc.exe values. sc.exe expects
        // "start=" and the mode as separate arguments, which ArgumentList supplies.
        var normalized = NormalizeServiceStartMode(startMode);
        return RunProcessAsync("sc.exe", "config", serviceName, "start=", normalized);
    }

    private static string NormalizeServiceStartMode(string value)
    {
        // Maps CIM and sc.exe spellings to sc.exe values, ignoring case: Automatic gives auto, and
        // Manual or demand gives demand. Anything else, including empty output, becomes auto.
        return value.Trim().ToLowerInvariant() switch
        {
            "auto" or "automatic" => "auto",
            "manual" or "demand" => "demand",
            "disabled" => "disabled",
            _ => "auto"
        };
    }

    private static async Task<(int ExitCode, string Output, string Error)> RunProcessAsync(string fileName, params string[] arguments)
    {
        // Output is redirected so it can be returned or used as an error message; no console
        // window is shown.
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList quotes each argument separately, so a task path or service name with spaces
        // stays one argument.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo);

        if (process is null)
        {
            throw new InvalidOperationException("Windows could not start the helper process.");
        }

        // Both streams are read while waiting, so a child that fills a pipe buffer cannot block
        // before it exits.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        var waitTask = process.WaitForExitAsync();
        // Whichever task finishes first wins. After 30 seconds the helper and its children are
        // killed and a TimeoutException reports the failure.
        var completed = await Task.WhenAny(waitTask, Task.Delay(TimeSpan.FromSeconds(30)));
        if (completed != waitTask)
        {
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch
            {
                // The helper may exit between the timeout and kill; reporting the timeout is enough.
            }

            throw new TimeoutException("Windows did not finish the startup action within 30 seconds.");
        }

        var output = await outputTask;
        var error = await errorTask;
        // A nonzero exit throws with the stderr text, or stdout when stderr is blank, so messages
        // from sc.exe and schtasks.exe reach the user.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? output.Trim() : error.Trim());
        }

        return (process.ExitCode, output, error);
    }

    private static DisabledStartupActionSnapshot CreateHistoryItem(StartupImpactSnapshot item, string command, string originalState)
    {
        // The Id joins kind and target, for example Service|Spooler, so disabling the same item
        // again replaces its record.
        return new DisabledStartupActionSnapshot
        {
            Id = $"{item.ActionKind}|{item.ActionTarget}",
            Name = item.Name,
            Source = item.Source,
            ActionKind = item.ActionKind,
            ActionTarget = item.ActionTarget,
            Command = command,
            OriginalState = originalState,
            DisabledAt = DateTime.Now
        };
    }

    private static void AddOrUpdate(DisabledStartupActionSnapshot item)
    {
        // Drops any record with the same Id, ignoring case, before adding the new one, so each
        // item appears at most once.
        var existing = ReadStore()
            .Where(current => !current.Id.Equals(item.Id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        existing.Add(item);
        WriteStore(existing);
    }

    private static void Remove(string id)
    {
        // Removing an Id that is not stored rewrites the store unchanged.
        var remaining = ReadStore()
            .Where(item => !item.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        WriteStore(remaining);
    }

    private static List<DisabledStartupActionSnapshot> ReadStore()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return [];
            }

            return JsonSerializer.Deserialize<List<DisabledStartupActionSnapshot>>(File.ReadAllText(StorePath)) ?? [];
        }
        catch (FileNotFoundException)
        {
            // Only a missing store is empty; a corrupt or locked one throws, so it is not rewritten from [] and its records stay restorable.
            return [];
        }
    }

    private static void WriteStore(List<DisabledStartupActionSnapshot> items)
    {
        Directory.CreateDirectory(StoreFolder);
        // The list is stored newest first, and WriteAllText replaces the whole file each time.
        File.WriteAllText(StorePath, JsonSerializer.Serialize(items.OrderByDescending(item => item.DisabledAt), JsonOptions));
    }

    private static string StoreFolder
    {
        get
        {
            // The folder is created on every access, so StorePath can be used for reads even on a
            // first run.
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlleVex", "StartupActions");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    private static string StorePath => Path.Combine(StoreFolder, "disabled-startup-items.json");

    private static RunTarget? ParseRunTarget(string target)
    {
        // Targets have the form root|subkey|value, for example
        // HKCU|Software\Microsoft\Windows\CurrentVersion\Run|Updater. Splitting into at most three
        // parts keeps any further bars inside the value name.
        var segments = target.Split('|', 3);
        if (segments.Length != 3)
        {
            return null;
        }

        // Only the current-user and local-machine hives are accepted; any other root makes the
        // target invalid.
        var root = segments[0] switch
        {
            "HKCU" => Registry.CurrentUser,
            "HKLM" => Registry.LocalMachine,
            _ => null
        };

        return root is null ? null : new RunTarget(root, segments[1], segments[2]);
    }

    private static string EscapePowerShellString(string value)
    {
        // Doubles single quotes, as a PowerShell single-quoted string requires, so a quote in the
        // name cannot end the string.
        return value.Replace("'", "''");
    }

    private readonly record struct RunTarget(RegistryKey Root, string SubKeyPath, string ValueName);
}
