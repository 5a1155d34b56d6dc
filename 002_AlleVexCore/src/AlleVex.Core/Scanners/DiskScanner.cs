/*
 * Takes a snapshot of every drive the system reports and returns it as an already-completed task.
 * Drives that aren't ready carry only name, type and IsReady false. Ready drives also get total,
 * free and used space in GB rounded to two decimals, plus a free percentage.
 */
using System.IO;
using AlleVex.Core.Models;

namespace AlleVex.Core.Scanners;

public sealed class DiskScanner
{
    public Task<IReadOnlyList<DiskSnapshot>> ScanAsync()
    {
        var results = new List<DiskSnapshot>();

        foreach (var drive in DriveInfo.GetDrives())
        {
            // Size properties can't be read from a drive that isn't ready, so such drives are
            // recorded without sizes and the loop moves on.
            if (!drive.IsReady)
            {
                results.Add(new DiskSnapshot
                {
                    Name = drive.Name,
                    DriveType = drive.DriveType.ToString(),
                    IsReady = false
                });

                continue;
            }

            var totalGb = BytesToGb(drive.TotalSize);
            var freeGb = BytesToGb(drive.AvailableFreeSpace);
            // Used space comes from the already-rounded GB values and is clamped at zero, e.g.
            // total 100.00 and free 25.50 give 74.5.
            var usedGb = Math.Round(Math.Max(0, totalGb - freeGb), 2);
            // A zero-size drive reports 0% instead of dividing by zero; otherwise 25.5 free of 100
            // gives 25.5.
            var freePercent = totalGb <= 0 ? 0 : Math.Round((freeGb / totalGb) * 100d, 2);

            results.Add(new DiskSnapshot
            {
                Name = drive.Name,
                VolumeLabel = drive.VolumeLabel,
                DriveFormat = drive.DriveFormat,
                DriveType = drive.DriveType.ToString(),
                TotalSizeGb = totalGb,
                FreeSpaceGb = freeGb,
                UsedSpaceGb = usedGb,
                FreeSpacePercent = freePercent,
                IsReady = true
            });
        }

        return Task.FromResult<IReadOnlyList<DiskSnapshot>>(results);
    }

    /// <summary>
    /// Divides by 1024 three times, so 536870912 bytes becomes 0.5.
    /// </summary>
    private static double BytesToGb(long bytes) =>
        Math.Round(bytes / 1024d / 1024d / 1024d, 2);
}
