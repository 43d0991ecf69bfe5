namespace PelbeVan.Core.Pc;

/// <summary>
/// One GPU of the profile: its name, vendor ("NVIDIA"/"AMD"/"Intel"/""), whether it is integrated,
/// and the date of its driver when known.
/// </summary>
public sealed record GpuInfo(string Name, string Vendor, bool Integrated, DateTime? DriverDate);
