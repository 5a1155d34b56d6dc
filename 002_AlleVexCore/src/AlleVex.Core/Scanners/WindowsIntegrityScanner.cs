/*
 * Produces a fixed report on four integrity and driver listing commands without starting any
 * process. ScanAsync only moves the synchronous Scan onto the thread pool, and Scan builds one
 * check entry per command plus the same list as available commands and two fixed notes.
 */
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;
/// <summary>
/// Documents safe Windows integrity diagnostics and explicitly never runs repair commands.
/// </summary>
public sealed class WindowsIntegrityScanner
{
    /// <summary>
    /// executeSafeChecks only picks which summary sentence each check carries. No command is run in
    /// either case.
    /// </summary>
    public Task<WindowsIntegritySnapshot> ScanAsync(bool executeSafeChecks = false) => Task.Run(() => Scan(executeSafeChecks));

    private static WindowsIntegritySnapshot Scan(bool executeSafeChecks)
    {
        var checks = new List<WindowsIntegrityCheckSnapshot>();
        var commands = new[] { "sfc /verifyonly", "DISM /Online /Cleanup-Image /ScanHealth", "driverquery /v", "pnputil /enum-drivers" };
        foreach (var command in commands)
        {
            // Every entry reports WasExecuted false and a null ExitCode, whatever the flag says.
            checks.Add(new WindowsIntegrityCheckSnapshot
            {
                Command = command,
                WasExecuted = false,
                ExitCode = null,
                Summary = executeSafeChecks
                    ? "Execution is supported, but this build keeps integrity commands opt-in from the UI to avoid long scans without user confirmation."
                    : "Available safe diagnostic command. Not executed automatically.",
                Recommendation = "Run manually or through a future confirmed action if Windows corruption or driver integrity is suspected. No repair command is run automatically."
            });
        }

        return new WindowsIntegritySnapshot
        {
            Checks = checks,
            SafeCommandsAvailable = commands.ToList(),
            Notes = new List<string>
            {
                "AlleVex never runs repair operations automatically.",
                "sfc /verifyonly and DISM /ScanHealth are read-only diagnostic checks but can take time, so they remain explicit user actions."
            }
        };
    }
}
