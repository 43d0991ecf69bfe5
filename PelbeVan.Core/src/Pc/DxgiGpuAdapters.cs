using System.Runtime.InteropServices;

namespace PelbeVan.Core.Pc;

/// <summary>One display adapter, exactly as Windows reports it.</summary>
public sealed record GpuAdapter(
    string Name,
    uint VendorId,
    uint DeviceId,
    long DedicatedBytes,
    bool Software,
    long Luid);

/// <summary>
/// Asks DXGI for the machine's display adapters. There is only one honest way to tell integrated
/// graphics from discrete: enumerate them and look.
/// </summary>
public sealed class DxgiGpuAdapters : IGpuAdapters
{
    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");

    /// <summary>
    /// The render-only stand-in. It has no vendor id of its own — it carries Microsoft's — which
    /// makes it the place to tell it apart from hardware.
    /// </summary>
    public const uint MicrosoftVendor = 0x1414;

    /// <summary>
    /// Who makes an adapter. Checked against this list rather than trusting the software flag alone.
    /// </summary>
    public static readonly IReadOnlySet<uint> RealVendors = new HashSet<uint>
    {
        0x10DE,     // NVIDIA
        0x1002,     // AMD / ATI
        0x1022,     // AMD
        0x8086,     // Intel
        0x5143,     // Qualcomm
        0x4D4F4351, // Qualcomm
    };

    private const uint FlagSoftware = 0x2;
    /// <summary>DXGI_ERROR_NOT_FOUND — the only way EnumAdapters1 says "that is all".</summary>
    private const int NotFound = unchecked((int)0x887A0002);

    /// <summary>Every adapter in the machine; null when DXGI itself cannot be reached.</summary>
    public IReadOnlyList<GpuAdapter>? List() => List(null);

    /// <summary>
    /// The same list; <paramref name="eachAdapter"/> also reads each adapter's COM object before it is
    /// released, and a false from it drops the whole list.
    /// </summary>
    internal static IReadOnlyList<GpuAdapter>? List(Func<IntPtr, bool>? eachAdapter)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        IntPtr factory = IntPtr.Zero;
        try
        {
            // A static readonly field cannot be passed by ref, so the IID goes through a local
            // copy.
            var iid = IidFactory1;
            if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == IntPtr.Zero)
                return null;

            // Slot 12 is EnumAdapters1, counting the IUnknown, IDXGIObject and IDXGIFactory
            // methods before it; the index must follow the interface's declaration order exactly.
            var enumAdapters1 = Method<EnumAdapters1Fn>(factory, 12);
            var found = new List<GpuAdapter>();
            // The cap of 16 ends the loop even if the NotFound end never comes.
            for (uint i = 0; i < 16; i++)
            {
                int hr = enumAdapters1(factory, i, out IntPtr raw);
                if (hr == NotFound)
                    break;   // the normal end of the list
                // Any other failure drops the whole list rather than returning part of the
                // machine.
                if (hr != 0 || raw == IntPtr.Zero)
                    return null;

                try
                {
                    // Slot 10 is GetDesc1 on IDXGIAdapter1, the interface EnumAdapters1 hands
                    // back.
                    var getDesc1 = Method<GetDesc1Fn>(raw, 10);
                    if (getDesc1(raw, out var d) != 0 || eachAdapter?.Invoke(raw) == false)
                        return null;

                    // LuidLow is unsigned, so adding it below the shifted high part never borrows:
                    // high 1 and low 5 give 0x1_0000_0005.
                    found.Add(new GpuAdapter(
                        (d.Description ?? "").Trim(),
                        d.VendorId,
                        d.DeviceId,
                        (long)d.DedicatedVideoMemory.ToUInt64(),
                        (d.Flags & FlagSoftware) != 0,
                        ((long)d.LuidHigh << 32) + d.LuidLow));
                }
                finally
                {
                    // This also runs on the early return above, so each adapter reference is
                    // released exactly once.
                    Marshal.Release(raw);
                }
            }
            return found;
        }
        catch
        {
            // Marshaling or native-call failures read as "DXGI unreachable", the same null as a
            // failed factory.
            return null;
        }
        finally
        {
            if (factory != IntPtr.Zero) Marshal.Release(factory);
        }
    }

    /// <summary>
    /// The adapters that can actually drive a panel: not a software renderer, not a vendor that makes
    /// none, and not the same device twice. Some machines report a card under two LUIDs, and counting it
    /// twice would let the dedicated GPU outvote the panel in the display-wiring test. Two GPUs of the
    /// *same model* carry two distinct LUIDs, which gives a per-device key for free.
    /// </summary>
    public static IReadOnlyList<GpuAdapter> Real(IEnumerable<GpuAdapter> all) =>
        all.Where(a => !a.Software
                       && a.VendorId != MicrosoftVendor
                       && RealVendors.Contains(a.VendorId))
           .GroupBy(a => a.Luid)
           .Select(g => g.First())
           .ToList();

    /// <summary>The vendor id as a brand name; empty for any other vendor.</summary>
    public static string VendorName(uint vendorId) => vendorId switch
    {
        0x10DE => "NVIDIA",
        0x1002 or 0x1022 => "AMD",
        0x8086 => "Intel",
        _ => "",
    };

    // ---- raw COM, no binding package in the tree ---------------------------

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

    /// <summary>A native method through a COM object's vtable slot.</summary>
    internal static T Method<T>(IntPtr obj, int slot) where T : Delegate
    {
        IntPtr vtable = Marshal.ReadIntPtr(obj);
        // The first pointer in a COM object is its vtable; slot 12 in a 64-bit process sits 96
        // bytes in.
        IntPtr fn     = Marshal.ReadIntPtr(vtable, slot * IntPtr.Size);
        return Marshal.GetDelegateForFunctionPointer<T>(fn);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Fn(IntPtr self, out AdapterDesc1 desc);

    /// <summary>DXGI_ADAPTER_DESC1; the name is the layout's first 128 shorts.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        /// <summary>
        /// SIZE_T fields are UIntPtr so the layout follows the process's pointer width.
        /// </summary>
        public UIntPtr DedicatedVideoMemory;
        public UIntPtr DedicatedSystemMemory;
        public UIntPtr SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }
}
