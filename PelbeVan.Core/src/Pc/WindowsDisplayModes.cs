using System.Runtime.InteropServices;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Display modes of one monitor through user32 (EnumDisplaySettingsExW / ChangeDisplaySettingsExW).
/// A null device is the primary display; otherwise a <c>\\.\DISPLAY{n}</c> name.
/// </summary>
public sealed class WindowsDisplayModes : IDisplayModes
{
    private const int EnumCurrentSettings = -1;
    private const int EnumRegistrySettings = -2;
    private const int DmDisplayFrequency = 0x400000;
    private const int CdsTest = 0x2;
    private const int DispChangeSuccessful = 0;

    private readonly string? _device;

    public WindowsDisplayModes(string? device = null) => _device = device;

    /// <summary>The mode the screen runs right now; throws when it cannot be read.</summary>
    public DisplayMode Current() => ToMode(Read(EnumCurrentSettings)
        ?? throw new InvalidOperationException("Current display mode unreadable"));

    /// <summary>The mode the desktop is configured for (differs from Current under exclusive fullscreen).</summary>
    public DisplayMode Desktop() => ToMode(Read(EnumRegistrySettings)
        ?? throw new InvalidOperationException("Desktop display mode unreadable"));

    public IReadOnlyList<DisplayMode> Modes()
    {
        var modes = new List<DisplayMode>();
        if (!OperatingSystem.IsWindows()) return modes;
        // The mode list ends at the first index the call refuses; the cap ends a runaway list.
        for (int i = 0; i < 4096 && Read(i) is { } dm; i++)
        {
            var m = ToMode(dm);
            if (!modes.Contains(m)) modes.Add(m);
        }
        return modes;
    }

    public bool SetFrequency(int hz)
    {
        if (!OperatingSystem.IsWindows() || Read(EnumCurrentSettings) is not { } dm) return false;
        dm.dmDisplayFrequency = hz;
        dm.dmFields = DmDisplayFrequency;
        // Tested first, then set for this session only (flags 0: not written to the registry).
        return ChangeDisplaySettingsExW(_device, ref dm, IntPtr.Zero, CdsTest, IntPtr.Zero) == DispChangeSuccessful
            && ChangeDisplaySettingsExW(_device, ref dm, IntPtr.Zero, 0, IntPtr.Zero) == DispChangeSuccessful;
    }

    private DevMode? Read(int modeNum)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var dm = new DevMode { dmSize = (short)Marshal.SizeOf<DevMode>(), dmDeviceName = "", dmFormName = "" };
        return EnumDisplaySettingsExW(_device, modeNum, ref dm, 0) ? dm : null;
    }

    private static DisplayMode ToMode(DevMode dm) => new(dm.dmPelsWidth, dm.dmPelsHeight, dm.dmDisplayFrequency);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettingsExW(string? device, int modeNum, ref DevMode dm, int flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsExW(string? device, ref DevMode dm, IntPtr hwnd, int flags, IntPtr param);

    /// <summary>DEVMODEW, display variant.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }
}
