using PelbeVan.Core.Pc;

namespace PelbeVan.Core.Tests.Pc;

/// <summary>One screen: its current mode, the desktop mode (null = same as current) and the modes it offers.</summary>
public sealed class FakeDisplayModes(DisplayMode current, params DisplayMode[] modes) : IDisplayModes
{
    public DisplayMode Cur { get; set; } = current;
    public DisplayMode? Desk { get; set; }
    public DisplayMode Current() => Cur;
    public DisplayMode Desktop() => Desk ?? Cur;
    private readonly DisplayMode[] _modes = [current, .. modes];
    public IReadOnlyList<DisplayMode> Modes() => _modes;

    public bool SetFrequency(int hz)
    {
        if (!Modes().Contains(Cur with { Hz = hz })) return false;
        Cur = Cur with { Hz = hz };
        return true;
    }
}

public sealed class FakeGpuAdapters(params GpuAdapter[] list) : IGpuAdapters
{
    public IReadOnlyList<GpuAdapter>? List() => list;
}
