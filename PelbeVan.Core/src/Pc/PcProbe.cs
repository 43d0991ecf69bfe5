using System.Globalization;
using System.Runtime.InteropServices;
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Reads the machine into a <see cref="PcProfile"/>: CPU and build from <see cref="ISystemFacts"/>, GPUs and
/// driver dates from the display class key, chassis, RAM modules and Game Bar through one CIM script,
/// HAGS and memory integrity from the registry, power state from kernel32 and the screen from
/// <see cref="IDisplayModes"/>. Every fact that cannot be read stays null.
/// </summary>
public sealed class PcProbe
{
    public const string GpuClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    public const string HvciKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity";
    public const string GraphicsDriversKey = @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers";

    /// <summary>Win32_SystemEnclosure chassis types of portable machines.</summary>
    private static readonly int[] PortableChassis = [8, 9, 10, 11, 14, 30, 31, 32];

    private const string CimScript =
        "$ErrorActionPreference='SilentlyContinue'\n" +
        "'chassis=' + ((Get-CimInstance Win32_SystemEnclosure).ChassisTypes -join ',')\n" +
        "Get-CimInstance Win32_PhysicalMemory | ForEach-Object { 'ram=' + $_.Capacity + ';' + $_.Speed + ';' + $_.ConfiguredClockSpeed }\n" +
        "'gamebar=' + [int][bool](Get-AppxPackage Microsoft.XboxGamingOverlay)\n";

    private readonly IRegistry _reg;
    private readonly IShell _shell;
    private readonly ISystemFacts _facts;
    private readonly IDisplayModes _modes;
    private readonly Func<bool?> _onBattery;
    private readonly IGpuAdapters? _adapters;
    /// <summary>The slow part (registry walk, CIM, DXGI) is read once per probe.</summary>
    private readonly Lazy<PcProfile> _fixed;

    public PcProbe(IRegistry registry, IShell shell, ISystemFacts facts, IDisplayModes modes,
        Func<bool?>? onBattery = null, IGpuAdapters? adapters = null)
    {
        _reg = registry;
        _shell = shell;
        _facts = facts;
        _modes = modes;
        _onBattery = onBattery ?? (() => PowerStatus()?.OnBattery);
        _adapters = adapters;
        _fixed = new Lazy<PcProfile>(ReadFixed);
    }

    /// <summary>The profile: the hardware part is cached, the power state and the screen are read now.</summary>
    public PcProfile ReadQuick() => _fixed.Value with
    {
        OnBattery = OnBatteryNow(),
        PowerSaver = Try(() => PowerStatus()?.Saver),
        Display = Display(),
    };

    /// <summary>On battery right now; null when unknown.</summary>
    public bool? OnBatteryNow() => Try(_onBattery);

    private PcProfile ReadFixed()
    {
        var cim = Try(() => Task.Run(() => _shell.RunPowerShellAsync(CimScript)).GetAwaiter().GetResult());
        var lines = cim is { Ok: true } ? cim.Output.Replace("\r", "").Split('\n') : [];
        return new PcProfile
        {
            CpuName = Try(() => _facts.CpuName) ?? "",
            LogicalCores = Try(() => (int?)_facts.LogicalCores) ?? 0,
            WindowsBuild = Try(() => (int?)_facts.WindowsBuild) ?? 0,
            Gpus = Try(Gpus) ?? [],
            RealGpuCount = Try(() => _adapters?.List() is { } list ? (int?)DxgiGpuAdapters.Real(list).Count : null),
            IsLaptop = Laptop(lines),
            Ram = Ram(lines),
            GameBarInstalled = Value(lines, "gamebar") switch { "1" => true, "0" => false, _ => null },
            MemoryIntegrity = Try(() => Dword(HvciKey, "Enabled") is { } v ? v != 0 : (bool?)null),
            Hags = Try(() => Dword(GraphicsDriversKey, "HwSchMode") switch { 2 => true, 1 => false, _ => (bool?)null }),
            WiFi = Try(Wifi),
            ModernStandby = PowerCapabilities.ReadModernStandby(),
        };
    }

    /// <summary>The display adapters Windows has a driver for, with their driver dates.</summary>
    private IReadOnlyList<GpuInfo> Gpus()
    {
        var gpus = new List<GpuInfo>();
        foreach (var sub in _reg.SubKeys(RegHive.LocalMachine, GpuClassKey))
        {
            // Adapters sit under 0000, 0001, ...; Properties and Configuration are not adapters.
            if (sub.Length != 4 || !sub.All(char.IsAsciiDigit)) continue;
            var key = GpuClassKey + "\\" + sub;
            if (_reg.Get(RegHive.LocalMachine, key, "DriverDesc")?.Data is not string name || name.Trim().Length == 0) continue;
            name = name.Trim();
            // Basic and remote display adapters name no GPU maker and drive no game.
            var vendor = PcProfile.VendorOf(name);
            if (vendor.Length == 0 || gpus.Any(g => g.Name == name)) continue;
            DateTime? date = _reg.Get(RegHive.LocalMachine, key, "DriverDate")?.Data is string d
                && DateTime.TryParseExact(d.Trim(), "M-d-yyyy", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed : null;
            gpus.Add(new GpuInfo(name, vendor, PcProfile.IsIntegratedName(name), date));
        }
        return gpus;
    }

    private DisplayInfo? Display() => Try(() =>
    {
        var cur = _modes.Current();
        if (cur.Width <= 0 || cur.Height <= 0 || cur.Hz <= 0) return null;
        var max = _modes.Modes().Where(m => m.Width == cur.Width && m.Height == cur.Height)
            .Select(m => m.Hz).DefaultIfEmpty(cur.Hz).Max();
        return new DisplayInfo(cur.Width, cur.Height, cur.Hz, Math.Max(max, cur.Hz));
    });

    private bool? Wifi()
    {
        var active = _facts.GetAdapters().ActivePhysical().ToList();
        return active.Count == 0 ? null
            : active.Any(a => a.Type.Contains("Wireless", StringComparison.OrdinalIgnoreCase));
    }

    private uint? Dword(string path, string name) =>
        _reg.Get(RegHive.LocalMachine, path, name) is { Kind: RegKind.DWord } v ? Convert.ToUInt32(v.Data) : null;

    private static bool? Laptop(string[] lines)
    {
        var types = (Value(lines, "chassis") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => int.TryParse(t.Trim(), out var n) ? n : 0).Where(n => n > 0).ToList();
        return types.Count == 0 ? null : types.Any(PortableChassis.Contains);
    }

    private static IReadOnlyList<RamModule> Ram(string[] lines) =>
        lines.Where(l => l.StartsWith("ram=", StringComparison.Ordinal))
            .Select(l => l[4..].Split(';'))
            .Where(p => p.Length == 3 && long.TryParse(p[0], out var b) && b > 0)
            .Select(p => new RamModule(long.Parse(p[0]),
                int.TryParse(p[1], out var rated) ? rated : 0,
                int.TryParse(p[2], out var configured) ? configured : 0))
            .ToList();

    private static string? Value(string[] lines, string name) =>
        lines.FirstOrDefault(l => l.StartsWith(name + "=", StringComparison.Ordinal))?[(name.Length + 1)..].Trim();

    private static T? Try<T>(Func<T?> read)
    {
        try { return read(); } catch { return default; }
    }

    // ---- kernel32 power status ---------------------------------------------

    /// <summary>ACLineStatus 0 is battery, 1 mains, 255 unknown; SystemStatusFlag 1 is battery saver.</summary>
    private static (bool? OnBattery, bool? Saver)? PowerStatus()
    {
        if (!OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var s)) return null;
        return (s.ACLineStatus switch { 0 => true, 1 => false, _ => null }, s.SystemStatusFlag == 1);
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemPowerStatus
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }
}
