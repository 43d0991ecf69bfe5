namespace PelbeVan.Core.Pc;

/// <summary>
/// One display adapter as DXGI reports it, with the count of its outputs attached to the desktop.
/// </summary>
public sealed record GpuOutputs(
    string Name,
    uint VendorId,
    bool Software,
    long Luid,
    int AttachedOutputs);
