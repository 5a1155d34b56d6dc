/*
 * Enumerates Windows services through a WMI query on Win32_Service, turns each one into a
 * ServiceSnapshot and flags those that look suspicious. NormalizeServicePath first cuts each raw
 * PathName down to an executable path. AnalyzeService then runs a fixed sequence of substring
 * checks on the lower-cased name, display name, start mode and path, and returns the reason from
 * the first check that matches. All fragment lists are hard-coded, so the order of checks in
 * AnalyzeService decides which reason a service gets. Flagged services are listed first, then
 * services are ordered by display name.
 */
using System.Management;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class ServiceScanner
{
    /// <summary>
    /// The work runs synchronously and the finished list is wrapped in an already completed task,
    /// so the WMI query blocks the caller.
    /// </summary>
    public Task<IReadOnlyList<ServiceSnapshot>> ScanAsync()
    {
        var results = new List<ServiceSnapshot>();

        // Any exception from the query or the enumeration is swallowed. Services added before the
        // failure stay in the list, so a failure gives a partial or empty result instead of an
        // error.
        try
        {
            const string query =
                "SELECT Name, DisplayName, State, StartMode, PathName FROM Win32_Service";

            using var searcher = new ManagementObjectSearcher(query);

            foreach (var item in searcher.Get())
            {
                var name = item["Name"]?.ToString()?.Trim() ?? "";
                var displayName = item["DisplayName"]?.ToString()?.Trim() ?? "";
                var state = item["State"]?.ToString()?.Trim() ?? "";
                var startMode = item["StartMode"]?.ToString()?.Trim() ?? "";
                // Missing WMI properties become empty strings, so the later checks never see null.
                // Only PathName is normalized.
                var pathName = NormalizeServicePath(item["PathName"]?.ToString()?.Trim() ?? "");

                var suspicion = AnalyzeService(name, displayName, startMode, pathName);

                results.Add(new ServiceSnapshot
                {
                    Name = name,
                    DisplayName = displayName,
                    State = state,
                    StartMode = startMode,
                    FilePath = pathName,
                    IsSuspicious = suspicion.IsSuspicious,
                    SuspicionReason = suspicion.Reason
                });
            }
        }
        catch
        {
        }

        // false sorts before true, so descending order puts suspicious services first. Ties are
        // ordered by display name.
        return Task.FromResult<IReadOnlyList<ServiceSnapshot>>(results
            .OrderByDescending(s => s.IsSuspicious)
            .ThenBy(s => s.DisplayName)
            .ToList());
    }

    /// <summary>
    /// Reduces a service command line to its executable path. For a quoted path it returns the text
    /// between the first two quotes, so "C:\Program Files\App\svc.exe" -run gives C:\Program
    /// Files\App\svc.exe. Otherwise it cuts just after the first ".exe" found, ignoring case, so
    /// C:\Windows\system32\svchost.exe -k netsvcs gives C:\Windows\system32\svchost.exe. With no
    /// ".exe", the trimmed input is returned whole.
    /// </summary>
    private static string NormalizeServicePath(string rawPath)
    {
        if (string.IsNullOrWhiteSpace(rawPath))
        {
            return "";
        }

        var path = rawPath.Trim();

        if (path.StartsWith("\""))
        {
            var secondQuote = path.IndexOf('"', 1);
            // secondQuote > 1 rejects an empty quoted pair (""), which then falls through to the
            // .exe search.
            if (secondQuote > 1)
            {
                return path.Substring(1, secondQuote - 1);
            }
        }

        var exeIndex = path.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIndex >= 0)
        {
            return path.Substring(0, exeIndex + 4).Trim();
        }

        return path;
    }

    /// <summary>
    /// Returns the first rule that matches, in this priority: known legitimate service, system-like
    /// name outside the system folders, high-risk folder, auto-start from a user-writable folder,
    /// then suspicious terms. An empty path is never flagged.
    /// </summary>
    private static SuspicionResult AnalyzeService(
        string name,
        string displayName,
        string startMode,
        string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new SuspicionResult(false, "");
        }

        var lowerName = name.ToLowerInvariant();
        var lowerDisplayName = displayName.ToLowerInvariant();
        var lowerStartMode = startMode.ToLowerInvariant();
        var lowerPath = filePath.ToLowerInvariant();

        // The allow-list is skipped for high-risk folders. A service whose name matches a known
        // vendor is therefore still flagged when it runs from Temp or Downloads.
        if (!IsHighRiskLocation(lowerPath) && IsKnownLegitService(lowerName, lowerDisplayName, lowerPath))
        {
            return new SuspicionResult(false, "");
        }

        if (LooksLikeWindowsServiceInWrongPlace(lowerName, lowerDisplayName, lowerPath))
        {
            return new SuspicionResult(
                true,
                "Service uses a Windows/system-like name but runs outside the expected Windows system folders.");
        }

        if (IsHighRiskLocation(lowerPath))
        {
            return new SuspicionResult(
                true,
                "Service executable runs from Temp, Downloads, or another high-risk user-writable location.");
        }

        // Both "auto" and "automatic" count as auto-start, compared in lower case.
        if ((lowerStartMode == "auto" || lowerStartMode == "automatic") &&
            IsUserWritableLocation(lowerPath))
        {
            return new SuspicionResult(
                true,
                "Auto-start service runs from a user-writable location. This can be abused for persistence.");
        }

        if (ContainsSuspiciousTerms(lowerName) ||
            ContainsSuspiciousTerms(lowerDisplayName) ||
            ContainsSuspiciousTerms(lowerPath))
        {
            return new SuspicionResult(
                true,
                "Service name or path contains terms commonly associated with malware, miners, loaders, or hack tools.");
        }

        return new SuspicionResult(false, "");
    }

    private static bool IsKnownLegitService(
        string lowerName,
        string lowerDisplayName,
        string lowerPath)
    {
        // Any path under \windows\system32\ is accepted whatever the name is. This also exempts it
        // from the system-like-name check that AnalyzeService runs next.
        if (lowerPath.Contains(@"\windows\system32\"))
        {
            return true;
        }

        if (lowerPath.Contains(@"\program files\windowsapps\microsoft.gamingservices"))
        {
            return true;
        }

        var knownPatterns = new (string Name, string PathFragment)[]
        {
            ("gamingservice", @"\program files\windowsapps\microsoft.gamingservices"),
            ("gaming services", @"\program files\windowsapps\microsoft.gamingservices"),
            ("expressvpn", @"\program files"),
            ("nvidia", @"\program files\nvidia corporation\"),
            ("nvdisplay", @"\program files\nvidia corporation\"),
            ("amd", @"\program files\amd\"),
            ("asus", @"\program files"),
            ("armoury", @"\program files"),
            ("rog", @"\program files"),
            ("steam", @"\program files (x86)\steam\"),
            ("epic", @"\program files"),
            ("riot", @"\riot games\"),
            ("battle.net", @"\program files"),
            ("discord", @"\appdata\local\discord\"),
            ("spotify", @"\appdata\roaming\spotify\"),
            ("microsoft", @"\windows\"),
            ("windows", @"\windows\"),
            ("defender", @"\programdata\microsoft\windows defender\"),
            ("defender", @"\windows\")
        };

        // A pattern matches when its name fragment appears in the service name or the display name
        // and its path fragment appears in the path. Both tests are substring tests, so short
        // fragments such as "amd" or "rog" also match inside longer words.
        return knownPatterns.Any(pattern =>
            (lowerName.Contains(pattern.Name) || lowerDisplayName.Contains(pattern.Name)) &&
            lowerPath.Contains(pattern.PathFragment));
    }

    private static bool LooksLikeWindowsServiceInWrongPlace(
        string lowerName,
        string lowerDisplayName,
        string lowerPath)
    {
        var systemLikeTerms = new[]
        {
            "svchost",
            "lsass",
            "csrss",
            "winlogon",
            "services",
            "smss",
            "rundll32",
            "trustedinstaller",
            "wuauserv",
            "windefend"
        };

        // This is a substring match, so "services" matches any name that contains that word, not
        // only services.exe.
        var looksSystemLike = systemLikeTerms.Any(term =>
            lowerName.Contains(term) ||
            lowerDisplayName.Contains(term));

        if (!looksSystemLike)
        {
            return false;
        }

        var expectedLocations = new[]
        {
            @"\windows\system32\",
            @"\windows\syswow64\",
            @"\windows\servicing\",
            @"\programdata\microsoft\windows defender\"
        };

        // Returns true only when the name looked system-like and the path contains none of the
        // expected folders.
        return !expectedLocations.Any(lowerPath.Contains);
    }

    private static bool IsHighRiskLocation(string lowerPath)
    {
        var highRiskTerms = new[]
        {
            @"\appdata\local\temp\",
            @"\downloads\",
            @"\windows\temp\",
            @"\temp\",
            @"\tmp\"
        };

        return highRiskTerms.Any(lowerPath.Contains);
    }

    /// <summary>
    /// Shares \downloads\, \temp\ and \tmp\ with IsHighRiskLocation. AnalyzeService catches those
    /// paths earlier with the high-risk rule, so within it this check adds only the AppData cases.
    /// </summary>
    internal static bool IsUserWritableLocation(string lowerPath)
    {
        var userWritableTerms = new[]
        {
            @"\appdata\local\",
            @"\appdata\roaming\",
            @"\downloads\",
            @"\temp\",
            @"\tmp\"
        };

        return userWritableTerms.Any(lowerPath.Contains);
    }

    /// <summary>
    /// Expects lower-case input, because Contains is case-sensitive here and every term is lower
    /// case.
    /// </summary>
    internal static bool ContainsSuspiciousTerms(string value)
    {
        var terms = new[]
        {
            "xmrig",
            "coinminer",
            "cryptominer",
            "stealer",
            "grabber",
            "keylogger",
            "injector",
            "rootkit",
            "trojan",
            "malware",
            "hacktool"
        };

        return terms.Any(value.Contains);
    }

    /// <summary>
    /// Reason is empty whenever IsSuspicious is false.
    /// </summary>
    private sealed record SuspicionResult(
        bool IsSuspicious,
        string Reason);
}
