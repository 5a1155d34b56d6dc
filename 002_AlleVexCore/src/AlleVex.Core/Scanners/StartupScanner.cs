/*
 * Reads three Run registry keys, for the current user, for the local machine and for the 32-bit
 * WOW6432Node view, and turns each value into a StartupEntrySnapshot. AnalyzeStartupCommand checks
 * each value's command line. It skips an allow-list of known applications, then flags Temp or
 * Downloads paths, script and system launch tools, and rundll32 used with AppData. Entries from
 * all three keys go into one list, so a program registered under more than one key appears once
 * per key. Suspicious entries sort first, then entries are ordered by value name.
 */
using Microsoft.Win32;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class StartupScanner
{
    /// <summary>
    /// The LINQ sort is stable, so entries with the same flag and name keep this key order.
    /// </summary>
    public Task<IReadOnlyList<StartupEntrySnapshot>> ScanAsync()
    {
        var entries = new List<StartupEntrySnapshot>();

        ReadRunKey(
            entries,
            Registry.CurrentUser,
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            "HKCU Run");

        ReadRunKey(
            entries,
            Registry.LocalMachine,
            @"Software\Microsoft\Windows\CurrentVersion\Run",
            "HKLM Run");

        ReadRunKey(
            entries,
            Registry.LocalMachine,
            @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
            "HKLM WOW6432 Run");

        return Task.FromResult<IReadOnlyList<StartupEntrySnapshot>>(entries
            .OrderByDescending(e => e.IsSuspicious)
            .ThenBy(e => e.Name)
            .ToList());
    }

    internal static void ReadRunKey(
        List<StartupEntrySnapshot> entries,
        RegistryKey root,
        string subKeyPath,
        string source)
    {
        // A missing key returns quietly. Any other exception is swallowed, and values added before
        // it are kept, so one unreadable key doesn't stop the other keys from being read.
        try
        {
            using var key = root.OpenSubKey(subKeyPath);

            if (key is null)
            {
                return;
            }

            foreach (var valueName in key.GetValueNames())
            {
                // A missing or null value becomes an empty command, which matches none of the
                // rules and is not flagged.
                var command = key.GetValue(valueName)?.ToString() ?? "";

                var suspicion = AnalyzeStartupCommand(valueName, command);

                entries.Add(new StartupEntrySnapshot
                {
                    Name = valueName,
                    Command = command,
                    Source = source,
                    IsSuspicious = suspicion.IsSuspicious,
                    SuspicionReason = suspicion.Reason
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. An entry that matches the allow-list is never
    /// tested against the later rules.
    /// </summary>
    internal static SuspicionResult AnalyzeStartupCommand(
        string name,
        string command)
    {
        var lowerName = name.ToLowerInvariant();
        var lowerCommand = command.ToLowerInvariant();

        if (IsKnownLegitStartup(lowerName, lowerCommand))
        {
            return new SuspicionResult(false, "");
        }

        var highRiskTerms = new[]
        {
            @"\appdata\local\temp\",
            @"\downloads\",
            @"\windows\temp\",
            @"\temp\",
            @"\tmp\"
        };

        // \temp\ already covers the two longer Temp fragments above it, because any path
        // containing them also contains \temp\.
        if (highRiskTerms.Any(lowerCommand.Contains))
        {
            return new SuspicionResult(
                true,
                "Startup entry launches from Temp or Downloads. This is a high-risk persistence pattern.");
        }

        if (UsesAbusedLaunchTool(lowerCommand))
        {
            return new SuspicionResult(
                true,
                "Startup command uses scripting or system execution tools often abused by malware.");
        }

        if (UsesRundll32FromAppData(lowerCommand))
        {
            return new SuspicionResult(
                true,
                "Startup entry uses rundll32 with a user-writable AppData path.");
        }

        return new SuspicionResult(false, "");
    }

    /// <summary>
    /// Expects a lower-cased command. "powershell -enc" is a prefix of "powershell
    /// -encodedcommand", so it already matches those longer forms. "cmd.exe /c" matches only with
    /// exactly one space.
    /// </summary>
    internal static bool UsesAbusedLaunchTool(string lowerCommand)
    {
        var suspiciousLaunchTerms = new[]
        {
            "powershell -enc",
            "powershell.exe -enc",
            "powershell -encodedcommand",
            "powershell.exe -encodedcommand",
            "cmd.exe /c",
            "wscript",
            "cscript",
            "mshta",
            "regsvr32"
        };

        return suspiciousLaunchTerms.Any(lowerCommand.Contains);
    }

    /// <summary>
    /// The two fragments are tested independently anywhere in the command, so their order doesn't
    /// matter.
    /// </summary>
    internal static bool UsesRundll32FromAppData(string lowerCommand)
    {
        return lowerCommand.Contains("rundll32") &&
               lowerCommand.Contains(@"\appdata\");
    }

    /// <summary>
    /// The value name and the command must both match the same pair. The name tested is the Run
    /// value name, not the executable file name.
    /// </summary>
    private static bool IsKnownLegitStartup(
        string lowerName,
        string lowerCommand)
    {
        var knownPatterns = new (string Name, string PathFragment)[]
        {
            ("spotify", @"\appdata\roaming\spotify\spotify.exe"),
            ("discord", @"\appdata\local\discord\"),
            ("opera", @"\appdata\local\programs\opera\"),
            ("opera", @"\appdata\local\programs\opera gx\"),
            ("steam", @"\program files (x86)\steam\steam.exe"),
            ("epicgameslauncher", @"\program files (x86)\epic games\launcher\"),
            ("riot", @"\riot games\"),
            ("onedrive", @"\microsoft onedrive\onedrive.exe"),
            ("securityhealth", @"\windows\system32\securityhealthsystray.exe"),
            ("rtkngui", @"\program files\realtek\"),
            ("amd", @"\program files\amd\"),
            ("nvidia", @"\program files\nvidia corporation\"),
            ("obs", @"\program files\obs-studio\")
        };

        return knownPatterns.Any(pattern =>
            lowerName.Contains(pattern.Name) &&
            lowerCommand.Contains(pattern.PathFragment));
    }

    /// <summary>
    /// Visible inside the assembly because AnalyzeStartupCommand, which returns it, is internal.
    /// </summary>
    internal sealed record SuspicionResult(
        bool IsSuspicious,
        string Reason);
}
