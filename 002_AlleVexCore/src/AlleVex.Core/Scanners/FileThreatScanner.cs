/*
 * Finds executable and script files in user-facing, temp and startup folders that look disguised
 * or dangerous, and returns them ranked by risk. ScanAsync takes each folder from
 * GetScanDirectories and passes it to ScanDirectory, which sends every file it finds to
 * AnalyzeFile. AnalyzeFile drops files through extension and allow-list gates, then adds weighted
 * reasons drawn from name, location, signature, version info and, for scripts, content. Path rules
 * match lower-case text with '\' separators as produced by ToRulePath. The static arrays and
 * compiled regexes are only read, and each call builds its own result list.
 */
using AlleVex.Core.Models;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace AlleVex.Core.Scanners;

public sealed class FileThreatScanner
{
    /// <summary>
    /// Gate list for AnalyzeFile: any other extension is returned clean at once. ".dll" and ".msi"
    /// pass this gate but are neither executable nor scriptish later, so only the name, location
    /// and metadata rules can flag them.
    /// </summary>
    internal static readonly string[] ExecutableExtensions =
    [
        ".exe", ".scr", ".com", ".bat", ".cmd", ".ps1", ".vbs", ".js",
        ".jse", ".wsf", ".msi", ".dll"
    ];

    /// <summary>
    /// Matches keyboard-row runs anywhere in the full file name, extension included, so "asdf1.exe"
    /// and "xqwez.js" both match.
    /// </summary>
    private static readonly Regex KeyboardMashRegex =
        new("(qwe|asdf|zxcv|qaz|wsx|edc)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Looks only for a scheme prefix in script text; the URL itself is not parsed.
    /// </summary>
    private static readonly Regex UrlRegex =
        new(@"https?://|ftp://", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// All work runs synchronously on the caller's thread, and the returned task has already
    /// completed.
    /// </summary>
    public Task<IReadOnlyList<FileThreatSnapshot>> ScanAsync()
    {
        var results = new List<FileThreatSnapshot>();
        // Case-insensitive Distinct stops a folder that two lookups resolve to from being scanned
        // twice.
        var directories = GetScanDirectories().Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var directory in directories)
        {
            // Missing folders, including an empty path from an unavailable special folder, are
            // skipped without error.
            if (!Directory.Exists(directory))
                continue;

            ScanDirectory(directory, results);
        }

        // Groups by path case-insensitively and keeps the first hit, so a file reached from two
        // roots appears once. It then sorts by risk weight and, within a weight, newest
        // modification first, with null dates last.
        return Task.FromResult<IReadOnlyList<FileThreatSnapshot>>(
            results
            .Where(r => r.IsSuspicious)
            .GroupBy(r => r.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderByDescending(r => GetRiskWeight(r.RiskLevel))
            .ThenByDescending(r => r.ModifiedAt ?? DateTime.MinValue)
            .ToList());
    }

    /// <summary>
    /// Reaches only two levels: files in the root and files in each immediate subfolder. Deeper
    /// folders are never visited. If the root itself throws, the outer catch ends that root, but
    /// snapshots already added stay in the list.
    /// </summary>
    private static void ScanDirectory(string directory, List<FileThreatSnapshot> results)
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var snapshot = AnalyzeFile(file);
                if (snapshot.IsSuspicious)
                    results.Add(snapshot);
            }

            // ShouldSkipDirectory gets the full subfolder path, so a fragment that matches in the
            // root part of the path skips every subfolder of that root.
            foreach (var subDirectory in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
            {
                if (ShouldSkipDirectory(subDirectory))
                    continue;

                // The inner try keeps one unreadable subfolder from ending the scan of its
                // siblings.
                try
                {
                    foreach (var file in Directory.EnumerateFiles(subDirectory, "*", SearchOption.TopDirectoryOnly))
                    {
                        var snapshot = AnalyzeFile(file);
                        if (snapshot.IsSuspicious)
                            results.Add(snapshot);
                    }
                }
                catch
                {
                    // Skip inaccessible subfolders.
                }
            }
        }
        catch
        {
            // Directory scan should fail softly.
        }
    }

    /// <summary>
    /// The order matters. Simulation paths, non-gated extensions and allow-listed paths return
    /// clean before any signature or file content is read. Any exception yields a
    /// default-constructed snapshot, which carries no path from this method.
    /// </summary>
    internal static FileThreatSnapshot AnalyzeFile(string path)
    {
        try
        {
            var info = new FileInfo(path);
            var extension = info.Extension.ToLowerInvariant();
            var name = info.Name;
            var lowerName = name.ToLowerInvariant();
            // Every path rule below expects this lower-case, backslash form.
            var lowerPath = ToRulePath(info.FullName);
            var directory = info.DirectoryName ?? "";

            // This runs before the extension gate, so any file under a matching path is reported
            // clean whatever its type.
            if (IsKnownSimulationPath(lowerPath))
                return CreateClean(info);

            var reasons = new List<string>();
            var score = 0;
            var risk = "Low";

            if (!ExecutableExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
                return CreateClean(info);

            if (IsKnownSafePath(info, lowerPath, lowerName))
                return CreateClean(info);

            var userFolder = IsHighRiskUserFolder(lowerPath);
            var tempOrDownloads = IsTempOrDownloadPath(lowerPath);
            var zeroByte = info.Length == 0;
            // Randomness is judged on the name without its extension, while the keyboard-mash
            // regex sees the full name.
            var nameAnalysis = AnalyzeName(Path.GetFileNameWithoutExtension(name));
            var randomName = nameAnalysis.IsRandomish;
            var keyboardMash = KeyboardMashRegex.IsMatch(name);
            var doubleExtension = HasDoubleExtension(lowerName);
            var fakeSystemName = LooksLikeFakeSystemFile(lowerName, lowerPath);
            // ".js" is kept apart from the other script types so it gets its own naming branch
            // below. Content analysis treats both groups the same way.
            var scriptish = extension is ".ps1" or ".vbs" or ".jse" or ".wsf" or ".bat" or ".cmd";
            var javascript = extension == ".js";
            var executable = extension is ".exe" or ".scr" or ".com";

            // Reads signature and version data for every candidate that passed the gates, scripts
            // included.
            var metadata = ReadFileMetadata(info);
            var scriptAnalysis = scriptish || javascript ? AnalyzeScript(info, extension) : ScriptAnalysis.Clean;

            // A trusted signer clears the file unless it also has a disguise signal or a
            // high-signal script, which are checked here as overrides.
            if (metadata.HasTrustedPublisher &&
                !doubleExtension &&
                !fakeSystemName &&
                !scriptAnalysis.HasHighSignal)
            {
                return CreateClean(info);
            }

            // Worked example: a zero-byte "invoice.pdf.exe" in Downloads gets 45 here, 40 for the
            // double extension and 15 from the Temp/Downloads chain, so its score is 100 and its
            // risk is High.
            if (zeroByte && executable)
            {
                reasons.Add("Executable file size is 0 bytes. A zero-byte executable is unusual and often indicates a broken, fake, or suspicious dropped file.");
                score += 45;
                risk = MaxRisk(risk, "High");
            }

            if (doubleExtension)
            {
                reasons.Add("File uses a double extension pattern commonly used to disguise executables.");
                score += 40;
                risk = MaxRisk(risk, "High");
            }

            if (fakeSystemName)
            {
                reasons.Add("File name resembles a Windows/system/security component but is outside trusted Windows or Program Files locations.");
                score += 35;
                risk = MaxRisk(risk, "High");
            }

            // Downloads counts both as a user folder and as a download path, so a random-named exe
            // there gets 20, while one on the Desktop gets 30.
            if (userFolder && executable && (randomName || keyboardMash))
            {
                reasons.Add($"Executable is located in a user-facing folder and the name has random/keyboard-mash indicators ({nameAnalysis.Reason}).");
                score += tempOrDownloads ? 20 : 30;
                risk = MaxRisk(risk, "High");
            }

            // In this else-if chain a script collects at most one reason. Content signals win over
            // naming. A script score of 45 or more lifts risk to High, a lower one to Medium.
            if ((scriptish || javascript) && scriptAnalysis.HasHighSignal)
            {
                reasons.Add($"Script contains high-signal execution or persistence behavior: {scriptAnalysis.Reason}");
                score += scriptAnalysis.Score;
                risk = MaxRisk(risk, scriptAnalysis.Score >= 45 ? "High" : "Medium");
            }
            else if (userFolder && scriptish && (randomName || keyboardMash || doubleExtension))
            {
                reasons.Add($"Script is in a user-facing folder and has suspicious naming indicators ({nameAnalysis.Reason}).");
                score += 18;
                risk = MaxRisk(risk, "Medium");
            }
            else if (userFolder && javascript && (randomName || keyboardMash || doubleExtension))
            {
                reasons.Add("JavaScript file in a user-facing folder has a suspicious name pattern.");
                score += 18;
                risk = MaxRisk(risk, "Medium");
            }

            // Only one Temp/Downloads bonus of 15 applies, chosen in this order.
            if (tempOrDownloads && executable && zeroByte)
            {
                reasons.Add("Executable is in Temp/Downloads and is zero bytes.");
                score += 15;
                risk = MaxRisk(risk, "High");
            }
            else if (tempOrDownloads && doubleExtension)
            {
                reasons.Add("File is in Temp/Downloads and uses a double-extension disguise.");
                score += 15;
                risk = MaxRisk(risk, "High");
            }
            else if (tempOrDownloads && fakeSystemName)
            {
                reasons.Add("File is in Temp/Downloads and resembles a fake system/security component.");
                score += 15;
                risk = MaxRisk(risk, "High");
            }

            // A signer reaching this point always comes with some other signal. A trusted signer
            // lowers the score by 35, any other named signer by 10.
            if (!string.IsNullOrWhiteSpace(metadata.Publisher))
            {
                reasons.Add($"Digital signature publisher: {metadata.Publisher}.");
                score -= metadata.HasTrustedPublisher ? 35 : 10;
            }

            // Version info lowers the score only when no naming disguise was found, but its text
            // is always added to the reasons.
            if (!string.IsNullOrWhiteSpace(metadata.CompanyName) ||
                !string.IsNullOrWhiteSpace(metadata.ProductName))
            {
                reasons.Add($"Version metadata: CompanyName='{metadata.CompanyName}', ProductName='{metadata.ProductName}'.");

                if (!randomName && !keyboardMash && !doubleExtension && !fakeSystemName)
                    score -= 15;
            }

            // Clamping turns net negative scores into 0, which ClassifyConfidence maps to "None".
            score = Math.Clamp(score, 0, 100);
            if (reasons.Count == 0)
                return CreateClean(info);

            var confidence = ClassifyConfidence(score);

            // Worked example: a random-named exe in Downloads scores 20, which is Low confidence
            // in a temp/download path, so it is dropped here. The same file on the Desktop scores
            // 30 and is reported with High risk but Low confidence.
            if (confidence == "Low" &&
                tempOrDownloads &&
                !doubleExtension &&
                !fakeSystemName &&
                !scriptAnalysis.HasHighSignal)
            {
                return CreateClean(info);
            }

            // The "Execution observed", "Persistence" and "Network" parts of the Reason are fixed
            // text; this method never checks them. Distinct removes repeated reason strings.
            return new FileThreatSnapshot
            {
                FilePath = info.FullName,
                FileName = info.Name,
                DirectoryPath = directory,
                Extension = extension,
                SizeBytes = info.Length,
                CreatedAt = SafeDate(info.CreationTime),
                ModifiedAt = SafeDate(info.LastWriteTime),
                RiskLevel = risk,
                PotentialImpact = risk,
                SuspicionConfidence = confidence,
                Publisher = metadata.Publisher,
                CompanyName = metadata.CompanyName,
                ProductName = metadata.ProductName,
                Reason = $"Potential impact: {risk}. Suspicion confidence: {confidence}. Execution observed: No. Persistence detected: No. Network activity detected: No. {string.Join(" ", reasons.Distinct())}",
                Recommendation = BuildRecommendation(risk, confidence, info.FullName),
                IsSuspicious = true
            };
        }
        catch
        {
            return new FileThreatSnapshot();
        }
    }

    /// <summary>
    /// Extension keeps its original case here, while the suspicious snapshot stores it lower-cased.
    /// The "None" risk has weight 0 in GetRiskWeight.
    /// </summary>
    private static FileThreatSnapshot CreateClean(FileInfo info)
    {
        return new FileThreatSnapshot
        {
            FilePath = info.FullName,
            FileName = info.Name,
            DirectoryPath = info.DirectoryName ?? "",
            Extension = info.Extension,
            SizeBytes = info.Length,
            CreatedAt = SafeDate(info.CreationTime),
            ModifiedAt = SafeDate(info.LastWriteTime),
            RiskLevel = "None",
            PotentialImpact = "None",
            SuspicionConfidence = "None",
            IsSuspicious = false
        };
    }

    /// <summary>
    /// Downloads, Pictures, Videos and Music are built from the profile path rather than looked up
    /// as special folders. The two Startup entries are the per-user and all-users startup folders.
    /// </summary>
    internal static IEnumerable<string> GetScanDirectories()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var temp = Path.GetTempPath();

        yield return desktop;
        yield return documents;
        yield return Path.Combine(userProfile, "Downloads");
        yield return Path.Combine(userProfile, "Pictures");
        yield return Path.Combine(userProfile, "Videos");
        yield return Path.Combine(userProfile, "Music");
        yield return temp;
        yield return Path.Combine(roamingAppData, "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
    }

    /// <summary>
    /// Plain substring tests on the lower-cased path with no trailing separator, so "\\bin" also
    /// matches "\\binaries" and "\\vs" matches "\\vscode".
    /// </summary>
    internal static bool ShouldSkipDirectory(string path)
    {
        var lower = path.ToLowerInvariant();

        return new[]
        {
            "\\node_modules",
            "\\.git",
            "\\bin",
            "\\obj",
            "\\packages",
            "\\steamapps",
            "\\epic games",
            "\\riot games",
            "\\battle.net",
            "\\ubisoft",
            "\\rockstar games",
            "\\microsoft\\windowsapps",
            "\\packages\\microsoft.",
            "\\visual studio",
            "\\visualstudio",
            "\\microsoft visual studio",
            "\\vs",
            "\\vsinstaller",
            "\\vstemp",
            "\\dd_bootstrapper",
            "\\dd_setup",
            "\\setup",
            "\\installer",
            "\\install",
            "\\update",
            "\\cache"
        }.Any(lower.Contains);
    }

    /// <summary>
    /// True when the lower-cased path contains any of the listed fragments. AnalyzeFile then
    /// reports the file clean before any other check.
    /// </summary>
    private static bool IsKnownSimulationPath(string lowerPath)
    {
        return
            lowerPath.Contains("allevex-threatlab") ||
            lowerPath.Contains("allevex_threatlab") ||
            lowerPath.Contains("allevex threatlab") ||
            lowerPath.Contains("allevexthreatsimulator") ||
            lowerPath.Contains("allevexsafesimulator") ||
            lowerPath.Contains("dorderel-threatlab") ||
            lowerPath.Contains("dorderel_threatlab") ||
            lowerPath.Contains("dorderel_safethreatsimulator") ||
            lowerPath.Contains("dorderel_safemalwaresimulator") ||
            lowerPath.Contains("dorderelthreatsimulator") ||
            lowerPath.Contains("dorderelsafesimulator");
    }

    /// <summary>
    /// Three allow rules run in turn: path fragments, exact file names, then the .NET dependency
    /// heuristic. The names match in any folder, so a "setup.exe" on the Desktop is cleared too.
    /// Fragments without a trailing separator, such as "\\opera" or "\\sdk", also match longer
    /// folder names.
    /// </summary>
    internal static bool IsKnownSafePath(FileInfo info, string lowerPath, string lowerName)
    {
        if (new[]
        {
            "\\visual studio",
            "\\visualstudio",
            "\\microsoft visual studio",
            "\\vsinstaller",
            "\\vstemp",
            "\\dotnet",
            "\\windows kits",
            "\\sdk",
            "\\steam\\",
            "\\steamapps\\",
            "\\epic games\\",
            "\\riot games\\",
            "\\ubisoft\\",
            "\\rockstar games\\",
            "\\nvidia corporation\\",
            "\\amd\\",
            "\\intel\\",
            "\\microsoft\\edge",
            "\\google\\chrome",
            "\\mozilla firefox",
            "\\discord\\",
            "\\spotify\\",
            "\\opera",
            "\\oneclient",
            "\\teams",
            "\\notion",
            "\\obsidian"
        }.Any(lowerPath.Contains))
            return true;

        if (new[]
        {
            "windows11installationassistant.exe",
            "windowspchealthchecksetup.msi",
            "vsinstallerelevationservice.exe",
            "vs_setup_bootstrapper.exe",
            "vs_installer.exe",
            "setup.exe",
            "installer.exe",
            "update.exe",
            "unins000.exe"
        }.Contains(lowerName, StringComparer.OrdinalIgnoreCase))
            return true;

        if (LooksLikeDotNetPublishedDependency(info, lowerPath, lowerName))
            return true;

        return false;
    }

    /// <summary>
    /// Example: "...\\downloads\\tool\\system.text.json.dll" next to "tool.deps.json" returns true.
    /// All three gates must pass: a DLL, under a Downloads folder, with a framework-style name
    /// prefix.
    /// </summary>
    private static bool LooksLikeDotNetPublishedDependency(FileInfo info, string lowerPath, string lowerName)
    {
        if (!info.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
            return false;

        if (!lowerPath.Contains("\\downloads\\"))
            return false;

        if (!new[] { "system.", "microsoft.", "runtime.", "netstandard", "newtonsoft.", "serilog", "humanizer" }
            .Any(lowerName.StartsWith))
            return false;

        var directory = info.Directory;
        if (directory is null || !directory.Exists)
            return false;

        try
        {
            var hasRuntimeConfig = directory.EnumerateFiles("*.runtimeconfig.json", SearchOption.TopDirectoryOnly).Any();
            var hasDepsJson = directory.EnumerateFiles("*.deps.json", SearchOption.TopDirectoryOnly).Any();
            // Take(16) caps the enumeration. Only reaching 8 matters, so large folders are not
            // fully listed.
            var dllSiblingCount = directory.EnumerateFiles("*.dll", SearchOption.TopDirectoryOnly).Take(16).Count();

            return hasRuntimeConfig ||
                   hasDepsJson ||
                   dllSiblingCount >= 8;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsHighRiskUserFolder(string lowerPath)
    {
        return new[]
        {
            "\\desktop\\",
            "\\documents\\",
            "\\downloads\\",
            "\\pictures\\",
            "\\videos\\",
            "\\music\\"
        }.Any(lowerPath.Contains);
    }

    /// <summary>Lower-case path with the platform separator written as '\', the form the path rules here match.</summary>
    internal static string ToRulePath(string path) => path.ToLowerInvariant().Replace(Path.DirectorySeparatorChar, '\\');

    /// <summary>
    /// Substring rules, so any "\\temp\\" folder counts, not only the system temp path.
    /// </summary>
    internal static bool IsTempOrDownloadPath(string lowerPath)
    {
        return lowerPath.Contains("\\temp\\") ||
               lowerPath.Contains("\\tmp\\") ||
               lowerPath.Contains("\\downloads\\");
    }

    /// <summary>
    /// Matches a decoy extension followed by another dot anywhere in the name, so both "cv.pdf.exe"
    /// and "cv.pdf.old.exe" count.
    /// </summary>
    internal static bool HasDoubleExtension(string lowerName)
    {
        return new[]
        {
            ".pdf.",
            ".jpg.",
            ".jpeg.",
            ".png.",
            ".doc.",
            ".docx.",
            ".xls.",
            ".xlsx.",
            ".txt.",
            ".mp4.",
            ".zip.",
            ".rar."
        }.Any(lowerName.Contains);
    }

    /// <summary>
    /// Entries without ".exe" match any extension and any surrounding text, so "mysvchost2.exe" and
    /// "lsass.dll" both match the name test.
    /// </summary>
    internal static bool LooksLikeFakeSystemFile(string lowerName, string lowerPath)
    {
        var fakeNames = new[]
        {
            "svchost",
            "lsass",
            "winlogon",
            "csrss",
            "services.exe",
            "defender.exe",
            "securityhealth.exe",
            "windowsupdate.exe",
            "runtimebroker.exe",
            "system32.exe",
            "driverupdate.exe",
            "chromeupdate.exe",
            "discordupdate.exe",
            "steamupdate.exe"
        };

        if (!fakeNames.Any(lowerName.Contains))
            return false;

        // Genuine system binaries live under Windows / Program Files at a drive root (not a "Windows" folder elsewhere,
        // such as ...\Microsoft\Windows\Start Menu). Do not flag those.
        return !lowerPath.Contains(":\\windows\\") &&
               !lowerPath.Contains(":\\program files\\") &&
               !lowerPath.Contains(":\\program files (x86)\\");
    }

    /// <summary>
    /// Values within one year of DateTime.MinValue become null, so they show as missing and sort
    /// last in ScanAsync.
    /// </summary>
    internal static DateTime? SafeDate(DateTime value)
    {
        if (value <= DateTime.MinValue.AddYears(1))
            return null;

        return value;
    }

    /// <summary>
    /// Ties keep the current value, and unknown strings weigh 0, so they never replace a known
    /// level.
    /// </summary>
    private static string MaxRisk(string current, string candidate)
    {
        return GetRiskWeight(candidate) > GetRiskWeight(current) ? candidate : current;
    }

    /// <summary>
    /// Case-insensitive. "None" and any unknown text map to 0, which also places them last when
    /// ScanAsync sorts.
    /// </summary>
    private static int GetRiskWeight(string risk)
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

    internal sealed record NameAnalysis(bool IsRandomish, string Reason);

    /// <summary>
    /// Clean is one shared immutable instance used for every negative result.
    /// </summary>
    internal sealed record ScriptAnalysis(bool HasHighSignal, int Score, string Reason)
    {
        public static ScriptAnalysis Clean { get; } = new(false, 0, "");
    }

    internal sealed record FileMetadata(
        string Publisher,
        string CompanyName,
        string ProductName,
        bool HasTrustedPublisher);

    /// <summary>
    /// Confidence is checked before risk, so a Low-confidence finding gets the cautious text even
    /// when its risk is High.
    /// </summary>
    private static string BuildRecommendation(string risk, string confidence, string path)
    {
        if (confidence.Equals("Low", StringComparison.OrdinalIgnoreCase))
            return $"Low-confidence finding. Verify the file only if you do not recognize it; check publisher/signature and scan with Defender before running. Path: {path}";

        if (risk.Equals("High", StringComparison.OrdinalIgnoreCase) ||
            risk.Equals("Critical", StringComparison.OrdinalIgnoreCase))
        {
            return $"Do not run this file. Right-click and scan with Microsoft Defender. Check file properties, publisher/signature, upload the hash/file to VirusTotal if safe to do so, and delete/quarantine only after verification. Path: {path}";
        }

        return $"Verify whether this file is expected. If you do not recognize it, scan it with Microsoft Defender and check its publisher/signature before running it. Path: {path}";
    }

    /// <summary>
    /// Tokens are runs of letters or of digits in the lower-cased name, and all other characters
    /// split them. Worked example: "a3f9c2e8b7d1f0a4" is 16 hex characters, so it is random through
    /// hashLike alone. "setup_driver_v2" has recognized tokens, so only the hash rule could flag
    /// it.
    /// </summary>
    internal static NameAnalysis AnalyzeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return new NameAnalysis(false, "empty name");

        var tokens = Regex.Matches(name.ToLowerInvariant(), "[a-z]+|\\d+")
            .Select(m => m.Value)
            .ToList();

        var letters = new string(name.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
        var digits = name.Count(char.IsDigit);
        var entropy = CalculateEntropy(name.ToLowerInvariant());
        var recognizedTokens = tokens.Count(t => IsKnownInstallerToken(t));

        // Hex-ish filenames, token hashes, and extremely consonant-heavy single words are more suspicious
        // than ordinary installer/update/tool names.
        var hashLike = Regex.IsMatch(name, @"^[a-f0-9]{16,}$", RegexOptions.IgnoreCase);
        // The vowel share, with y counted, must fall below 18% of at least 10 letters.
        // "xkcdprtwzq" has none, so it qualifies.
        var noisyLetters = letters.Length >= 10 &&
                           letters.Count(c => "aeiouy".Contains(c)) / (double)letters.Length < 0.18;
        // Example: a 12-character name with 5 digits has a digit share of 0.417, which is above
        // 0.35.
        var heavyDigits = name.Length >= 12 && digits / (double)name.Length > 0.35;
        var unknownLongToken = name.Length >= 24 && recognizedTokens == 0 && tokens.Count <= 2;

        // The 3.70 threshold is in bits per character. A 16-character name with all distinct
        // characters reaches 4.0, while repetitive names stay below it.
        var isRandom =
            hashLike ||
            (entropy >= 3.70 && (noisyLetters || heavyDigits || unknownLongToken) && recognizedTokens == 0);

        return new NameAnalysis(isRandom, $"entropy {entropy:0.00}, tokens {tokens.Count}, recognized {recognizedTokens}");
    }

    /// <summary>
    /// Whole-token, case-insensitive comparison, so "setupx" does not count as a known token.
    /// </summary>
    private static bool IsKnownInstallerToken(string token)
    {
        return new[]
        {
            "setup", "install", "installer", "silent", "driver", "drivers", "update", "updater",
            "accessories", "playstation", "nvidia", "amd", "intel", "realtek", "logitech", "microsoft",
            "windows", "runtime", "redistributable", "package", "assistant"
        }.Contains(token, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shannon entropy over single characters in bits per character. For example, "aabb" gives 1.0
    /// and "abcd" gives 2.0. Empty or whitespace input gives 0.
    /// </summary>
    private static double CalculateEntropy(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;

        return value
            .GroupBy(c => c)
            .Select(g =>
            {
                var p = g.Count() / (double)value.Length;
                return -p * Math.Log(p, 2);
            })
            .Sum();
    }

    /// <summary>
    /// Files over 1 MiB and unreadable files are treated as clean scripts. The text is lower-cased
    /// before any term matching.
    /// </summary>
    private static ScriptAnalysis AnalyzeScript(FileInfo info, string extension)
    {
        try
        {
            if (info.Length > 1024 * 1024)
                return ScriptAnalysis.Clean;

            return AnalyzeScriptText(File.ReadAllText(info.FullName).ToLowerInvariant(), extension);
        }
        catch
        {
            return ScriptAnalysis.Clean;
        }
    }

    /// <summary>
    /// Two layers work together. Broad flags, the same for every script type, decide whether a
    /// dangerous combination exists. Per-extension weighted terms build the score and hit list.
    /// Worked example: a .ps1 with a URL, "iex" and "downloadstring" scores 18+18+6 = 42, meets the
    /// download-plus-execution combo, and AnalyzeFile rates it Medium.
    /// </summary>
    internal static ScriptAnalysis AnalyzeScriptText(string text, string extension)
    {
        try
        {
            var hits = new List<string>();
            var score = 0;

            var hasUrl = UrlRegex.IsMatch(text);
            var hasEncodedPayload = ContainsAny(text, "-encodedcommand", "-enc ", "frombase64string");
            // These are substring tests, so short terms like "iex" also match inside longer words.
            var hasDynamicExecution = ContainsAny(text, "iex", "invoke-expression", "wscript.shell", ".run(", "start-process", "cmd /c", "powershell", "pwsh");
            var hasDownloadBehavior = ContainsAny(text, "irm ", "iwr ", "invoke-restmethod", "invoke-webrequest", "downloadstring", "bitsadmin", "certutil", "curl ", "wget ");
            var hasPersistenceBehavior = ContainsAny(text, "schtasks", "sc create", "new-service", "reg add", "runonce", "\\currentversion\\run");
            var hasDefenderTampering = ContainsAny(text, "add-mppreference", "set-mppreference", "exclusionpath", "exclusionprocess", "disableantispyware", "disablerealtimemonitoring");
            var hasSuspiciousPathUse = ContainsAny(text, "\\appdata\\", "\\temp\\", "%temp%", "$env:temp");
            var hasLolbinUse = ContainsAny(text, "mshta", "rundll32", "regsvr32");

            switch (extension)
            {
                case ".ps1":
                    // Each matched term adds its weight separately, so several terms from one
                    // group stack.
                    AddScriptHit(text, hits, ref score, 22, "-encodedcommand", "-enc ", "frombase64string");
                    AddScriptHit(text, hits, ref score, 18, "iex", "invoke-expression", "downloadstring");
                    AddScriptHit(text, hits, ref score, 14, "irm ", "iwr ", "invoke-restmethod", "invoke-webrequest");
                    AddScriptHit(text, hits, ref score, 18, "schtasks", "new-service", "reg add");
                    AddScriptHit(text, hits, ref score, 30, "add-mppreference", "set-mppreference", "exclusionpath", "exclusionprocess", "disableantispyware", "disablerealtimemonitoring");
                    AddScriptHit(text, hits, ref score, 8, "\\appdata\\", "\\temp\\", "%temp%", "$env:temp");
                    break;

                case ".bat":
                case ".cmd":
                    AddScriptHit(text, hits, ref score, 18, "powershell -enc", "powershell.exe -enc", "pwsh -enc", "frombase64string");
                    AddScriptHit(text, hits, ref score, 16, "bitsadmin", "certutil", "mshta", "rundll32", "regsvr32");
                    AddScriptHit(text, hits, ref score, 16, "schtasks", "sc create", "reg add");
                    AddScriptHit(text, hits, ref score, 8, "\\appdata\\", "\\temp\\", "%temp%");
                    break;

                case ".vbs":
                case ".jse":
                case ".wsf":
                case ".js":
                    AddScriptHit(text, hits, ref score, 18, "wscript.shell", "activexobject", ".run(", ".exec(");
                    AddScriptHit(text, hits, ref score, 18, "msxml2.xmlhttp", "winhttprequest", "downloadstring");
                    AddScriptHit(text, hits, ref score, 16, "powershell", "pwsh", "cmd /c", "mshta", "rundll32", "regsvr32");
                    AddScriptHit(text, hits, ref score, 14, "schtasks", "reg add", "\\currentversion\\run");
                    AddScriptHit(text, hits, ref score, 8, "\\appdata\\", "\\temp\\", "%temp%");
                    break;
            }

            // The URL hit is added before the quiet-installer check, so any URL blocks that
            // allowance below.
            if (hasUrl)
                hits.Add("external URL reference");

            if (hasUrl && (hasDownloadBehavior || hasDynamicExecution))
                score += 6;

            // Very conservative silent-installer allowance: quiet flags alone are not enough.
            var quietInstallerLanguage = Regex.IsMatch(text, @"setup(\.exe)?\s+/(s|silent|quiet|qn)", RegexOptions.IgnoreCase);
            if (hits.Count == 0 && quietInstallerLanguage)
                return ScriptAnalysis.Clean;

            var comboSignal =
                hasEncodedPayload ||
                hasDefenderTampering ||
                hasPersistenceBehavior ||
                hasLolbinUse ||
                (hasDownloadBehavior && hasDynamicExecution) ||
                (hasDownloadBehavior && hasSuspiciousPathUse) ||
                (hasDynamicExecution && hasSuspiciousPathUse);

            // Both conditions must hold. A combination with little weight, or weight with no
            // combination, is reported clean.
            if (!comboSignal || score < 18)
                return ScriptAnalysis.Clean;

            return hits.Count > 0
                ? new ScriptAnalysis(true, Math.Clamp(score, 0, 100), string.Join(", ", hits.Distinct(StringComparer.OrdinalIgnoreCase)))
                : ScriptAnalysis.Clean;
        }
        catch
        {
            return ScriptAnalysis.Clean;
        }
    }

    /// <summary>
    /// Terms are trimmed only for display, so "irm " is reported as "irm".
    /// </summary>
    private static void AddScriptHit(string text, List<string> hits, ref int score, int weight, params string[] terms)
    {
        foreach (var term in terms)
        {
            if (text.Contains(term, StringComparison.OrdinalIgnoreCase))
            {
                hits.Add(term.Trim());
                score += weight;
            }
        }
    }

    private static bool ContainsAny(string text, params string[] terms)
        => terms.Any(term => text.Contains(term, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The signer certificate is read from the file's embedded signature, and an unsigned file
    /// throws, which leaves the publisher empty. The chain is built with the default policy.
    /// Version info is read separately, so a signature failure still yields company and product
    /// names.
    /// </summary>
    internal static FileMetadata ReadFileMetadata(FileInfo info)
    {
        var publisher = "";
        var chainTrusted = false;

        try
        {
            using var certificate = X509Certificate.CreateFromSignedFile(info.FullName);
            // Subject is the full distinguished name, so IsTrustedPublisher tests every field in
            // it, not only the common name.
            publisher = certificate.Subject;
            using var signer = new X509Certificate2(certificate);
            using var chain = new X509Chain();
            chainTrusted = chain.Build(signer);
        }
        catch
        {
            publisher = "";
        }

        try
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(info.FullName);
            return new FileMetadata(
                publisher,
                versionInfo.CompanyName ?? "",
                versionInfo.ProductName ?? "",
                chainTrusted && IsTrustedPublisher(publisher));
        }
        catch
        {
            return new FileMetadata(publisher, "", "", chainTrusted && IsTrustedPublisher(publisher));
        }
    }

    /// <summary>
    /// Word-boundary matching: "amd" matches "CN=AMD Inc" but not "amdx". A match only counts in
    /// ReadFileMetadata when the chain also built.
    /// </summary>
    private static bool IsTrustedPublisher(string publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher))
            return false;

        var value = publisher.ToLowerInvariant();

        var trusted = new[]
        {
            "microsoft",
            "sony",
            "playstation",
            "nvidia",
            "advanced micro devices",
            "amd",
            "intel",
            "realtek",
            "logitech",
            "valve",
            "discord",
            "spotify",
            "opera"
        };

        return trusted.Any(name => Regex.IsMatch(value, $@"\b{Regex.Escape(name)}\b"));
    }

    /// <summary>
    /// Bands: 75 to 100 is High, 40 to 74 Medium, 1 to 39 Low, and 0 None.
    /// </summary>
    private static string ClassifyConfidence(int score)
    {
        return score >= 75 ? "High"
             : score >= 40 ? "Medium"
             : score > 0 ? "Low"
             : "None";
    }
}
