namespace PelbeVan.Core.Pc;

/// <summary>Free and total space of one drive.</summary>
public sealed record DiskSpace(string Root, long FreeBytes, long TotalBytes)
{
    /// <summary>Free space in decimal gigabytes.</summary>
    public double FreeGb => FreeBytes / 1e9;

    /// <summary>Free space as a percentage of the drive; 0 for a drive of unknown size.</summary>
    public double FreePercent => TotalBytes <= 0 ? 0 : 100.0 * FreeBytes / TotalBytes;
}

/// <summary>The drive Windows runs from.</summary>
public static class SystemDisk
{
    /// <summary>Free space below which updates and game patches start to fail.</summary>
    public const double VeryLowGb = 10, LowGb = 25;

    /// <summary>The system drive's space; null when it cannot be read.</summary>
    public static DiskSpace? Read()
    {
        try
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (string.IsNullOrEmpty(root)) return null;
            var drive = new DriveInfo(root);
            return new DiskSpace(drive.Name, drive.AvailableFreeSpace, drive.TotalSize);
        }
        catch { return null; }
    }

    public static DiskLevel Evaluate(DiskSpace disk) =>
        disk.FreeGb < VeryLowGb ? DiskLevel.VeryLow : disk.FreeGb < LowGb ? DiskLevel.Low : DiskLevel.Ok;
}
