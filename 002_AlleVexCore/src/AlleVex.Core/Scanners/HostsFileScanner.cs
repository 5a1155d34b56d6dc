/*
 * Reads the Windows hosts file, splits each mapping line into one entry per host name, and flags
 * entries that block or redirect security- or update-related domains. Localhost, known Docker
 * names and ad/telemetry hosts sent to a loopback or null address are treated as normal. The
 * results list suspicious entries first, and a missing or unreadable file gives an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

/// <summary>
/// Keeps no state; each call rereads the file.
/// </summary>
public sealed class HostsFileScanner
{
    /// <summary>
    /// All work is synchronous and returned as a completed task; any exception is caught and yields
    /// an empty list.
    /// </summary>
    public Task<IReadOnlyList<HostsEntrySnapshot>> ScanAsync()
    {
        try
        {
            var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            var hostsPath = Path.Combine(systemDir, "drivers", "etc", "hosts");

            if (!File.Exists(hostsPath))
            {
                return Task.FromResult<IReadOnlyList<HostsEntrySnapshot>>(Array.Empty<HostsEntrySnapshot>());
            }

            var lines = File.ReadAllLines(hostsPath);
            var results = new List<HostsEntrySnapshot>();

            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                if (line.StartsWith("#"))
                    continue;

                var commentIndex = line.IndexOf('#');
                if (commentIndex >= 0)
                    line = line[..commentIndex].Trim();

                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A line needs an address and at least one host name; a lone address is skipped.
                if (parts.Length < 2)
                    continue;

                var ip = parts[0];

                foreach (var host in parts.Skip(1))
                {
                    var suspicion = AnalyzeHostEntry(ip, host);

                    results.Add(new HostsEntrySnapshot
                    {
                        IpAddress = ip,
                        HostName = host,
                        RawLine = rawLine,
                        IsSuspicious = suspicion.IsSuspicious,
                        SuspicionReason = suspicion.Reason
                    });
                }
            }

            // Descending on a bool puts true first; within each group entries are sorted by host
            // name.
            return Task.FromResult<IReadOnlyList<HostsEntrySnapshot>>(
                results.OrderByDescending(e => e.IsSuspicious).ThenBy(e => e.HostName).ToList());
        }
        catch
        {
            return Task.FromResult<IReadOnlyList<HostsEntrySnapshot>>(Array.Empty<HostsEntrySnapshot>());
        }
    }

    private static SuspicionResult AnalyzeHostEntry(string ip, string host)
    {
        var normalizedHost = host.ToLowerInvariant();

        // Localhost is normal. Do not count as suspicious.
        if (normalizedHost == "localhost")
            return new SuspicionResult(false, "");

        if (IsKnownLegitLocalRedirect(normalizedHost))
            return new SuspicionResult(false, "");

        if (ip == "127.0.0.1" || ip == "::1" || ip == "0.0.0.0")
        {
            if (IsAdBlockOrTelemetryHost(normalizedHost))
                return new SuspicionResult(false, "");

            if (IsSecurityOrUpdateDomain(normalizedHost))
                return new SuspicionResult(true, "Hosts file blocks or redirects a security/update-related domain.");

            return new SuspicionResult(false, "");
        }

        if (IsSecurityOrUpdateDomain(normalizedHost))
            return new SuspicionResult(true, "Hosts file redirects a security/update-related domain to a non-standard IP.");

        return new SuspicionResult(false, "");
    }

    /// <summary>
    /// Requires a full-name match; a subdomain of these names does not qualify.
    /// </summary>
    private static bool IsKnownLegitLocalRedirect(string host)
        => new[]
        {
            "kubernetes.docker.internal",
            "host.docker.internal",
            "gateway.docker.internal"
        }.Any(k => host.Equals(k, StringComparison.OrdinalIgnoreCase));

    // Here and in IsAdBlockOrTelemetryHost, a token counts only where it begins the host name or one of its parts,
    // not inside another word ("preset", "downloads").
    private static bool IsSecurityOrUpdateDomain(string host)
        => new[]
        {
            "windowsupdate",
            "update.microsoft",
            "download.microsoft",
            "definitionupdates.microsoft",
            "wdcp.microsoft",
            "wdcpalt.microsoft",
            "mp.microsoft",
            "defender",
            "malwarebytes",
            "kaspersky",
            "bitdefender",
            "eset",
            "norton",
            "mcafee",
            "avast",
            "avg",
            "sophos",
            "crowdstrike"
        }.Any(token => Regex.IsMatch(host, $@"\b{Regex.Escape(token)}"));

    private static bool IsAdBlockOrTelemetryHost(string host)
        => new[]
        {
            "ads",
            "adservice",
            "doubleclick",
            "googlesyndication",
            "google-analytics",
            "tracking",
            "telemetry",
            "metrics"
        }.Any(token => Regex.IsMatch(host, $@"\b{Regex.Escape(token)}"));

    /// <summary>
    /// An empty Reason goes with every non-suspicious result.
    /// </summary>
    private sealed record SuspicionResult(bool IsSuspicious, string Reason);
}
