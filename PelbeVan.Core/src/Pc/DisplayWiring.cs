namespace PelbeVan.Core.Pc;

using System.Linq;

/// <summary>
/// Decides where the panel's video is allowed to leave the laptop: off the NVIDIA dGPU (clean direct
/// path — native refresh, variable refresh and HDR) or off the CPU-integrated adapter (every frame
/// makes an extra copy through system memory and back — the classic laptop HDR/latency cap).
///
/// <para>
/// An Optimus laptop whose panel is wired to Intel still *renders* on NVIDIA and only *displays* on
/// Intel, so what counts is which adapter has live outputs, not which one is present.
/// </para>
/// </summary>
public static class DisplayWiring
{
    /// <summary>How the panel's video leaves the machine — judged only once it is known to be driven.</summary>
    public static DisplayWiringVerdict Evaluate(IReadOnlyList<GpuOutputs>? outputs, bool? isLaptop)
    {
        // A missing adapter list or unknown form factor gives Unknown, not NotApplicable, so a
        // probe that got no answer is never reported as "does not apply".
        if (outputs == null || isLaptop == null)
            return DisplayWiringVerdict.Unknown;
        // Only a laptop has a built-in panel whose wiring is in question.
        if (!isLaptop.Value)
            return DisplayWiringVerdict.NotApplicable;

        // Adapters are filtered and de-duplicated before the split, so a device listed under two
        // LUIDs is judged once.
        var real     = Real(outputs);
        // Every real adapter lands in exactly one of the two lists, and an NVIDIA adapter is never
        // integrated, whatever its name says.
        var dedicated = real.Where(a => !IsIntegrated(a)).ToList();
        var igpu      = real.Where(IsIntegrated).ToList();
        // With no dedicated GPU there is no choice of path to judge.
        if (dedicated.Count == 0)
            return DisplayWiringVerdict.NotApplicable;

        // Which adapter drives the panel, chosen by what is live rather than by where the dGPU happens
        // to sit in the list: if any dedicated adapter has a live output, the panel runs off the dGPU —
        // an external monitor on the iGPU's own HDMI/DP does not move that. Only with no dedicated output
        // alive does the iGPU get looked at; if that live output is the panel's eDP, the machine is still
        // compositing on the integrated GPU, which is the problem in question.
        if (dedicated.Any(d => d.AttachedOutputs > 0))
            return DisplayWiringVerdict.OnDedicated;
        if (igpu.Any(g => g.AttachedOutputs > 0))
            return DisplayWiringVerdict.OnIntegrated;

        // No adapter has a live output, so the panel's path cannot be told.
        return DisplayWiringVerdict.Unknown;
    }

    /// <summary>The real dedicated adapter's name, for the Diagnostics section; empty when there is none.</summary>
    public static string DedicatedName(IReadOnlyList<GpuOutputs>? outputs)
    {
        if (outputs == null)
            return "";
        var dedicated = Real(outputs).Where(a => !IsIntegrated(a)).ToList();
        // Prefers the dedicated adapter with a live output, else the first one; the result is
        // never null.
        return (dedicated.FirstOrDefault(d => d.AttachedOutputs > 0) ?? dedicated.FirstOrDefault())?.Name ?? "";
    }

    /// <summary>
    /// The real renderers — not Microsoft's software rasterizers, which never drive a panel, and not an
    /// adapter from a vendor outside <see cref="DxgiGpuAdapters.RealVendors"/> — one entry per device.
    /// Some machines report the same adapter under two LUIDs, and counting it twice would let the dGPU
    /// outvote the panel in <see cref="Evaluate"/>. Two GPUs of the same model keep their own LUIDs, so
    /// nothing real is merged by mistake.
    /// </summary>
    private static List<GpuOutputs> Real(IEnumerable<GpuOutputs> all) =>
        all.Where(a => !a.Software && a.VendorId != DxgiGpuAdapters.MicrosoftVendor
                       && DxgiGpuAdapters.RealVendors.Contains(a.VendorId))
           .GroupBy(a => a.Luid)
           .Select(g => g.First())
           .ToList();

    /// <summary>
    /// The CPU-integrated one: any adapter that is not NVIDIA and whose name reads as integrated graphics.
    /// </summary>
    private static bool IsIntegrated(GpuOutputs o) =>
        DxgiGpuAdapters.VendorName(o.VendorId) != "NVIDIA"
        && PcProfile.IsIntegratedName(o.Name);
}
