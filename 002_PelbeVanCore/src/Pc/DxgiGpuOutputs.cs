using System.Runtime.InteropServices;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Asks DXGI for the machine's display adapters and, for each, how many of its outputs are attached
/// to the desktop. Same enumeration as <see cref="DxgiGpuAdapters"/>, plus IDXGIAdapter::EnumOutputs.
/// </summary>
public sealed class DxgiGpuOutputs : IGpuOutputs
{
    private static readonly Guid IidFactory1 = new("770aae78-f26f-4dba-a829-253c83d1b387");
    private const uint FlagSoftware = 0x2;
    /// <summary>DXGI_ERROR_NOT_FOUND — the end of both the adapter and the output lists.</summary>
    private const int NotFound = unchecked((int)0x887A0002);

    /// <summary>Every adapter with its attached outputs; null when DXGI cannot be reached.</summary>
    public IReadOnlyList<GpuOutputs>? List()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        IntPtr factory = IntPtr.Zero;
        try
        {
            var iid = IidFactory1;
            if (CreateDXGIFactory1(ref iid, out factory) != 0 || factory == IntPtr.Zero)
                return null;

            // Slot 12 is IDXGIFactory1::EnumAdapters1.
            var enumAdapters1 = DxgiGpuAdapters.Method<EnumAdapters1Fn>(factory, 12);
            var found = new List<GpuOutputs>();
            for (uint i = 0; i < 16; i++)
            {
                int hr = enumAdapters1(factory, i, out IntPtr adapter);
                if (hr == NotFound)
                    break;
                if (hr != 0 || adapter == IntPtr.Zero)
                    return null;

                try
                {
                    // Slot 10 is IDXGIAdapter1::GetDesc1.
                    if (DxgiGpuAdapters.Method<GetDesc1Fn>(adapter, 10)(adapter, out var d) != 0)
                        return null;
                    var attached = AttachedOutputs(adapter);
                    if (attached is null)
                        return null;
                    found.Add(new GpuOutputs(
                        (d.Description ?? "").Trim(),
                        d.VendorId,
                        (d.Flags & FlagSoftware) != 0,
                        ((long)d.LuidHigh << 32) + d.LuidLow,
                        attached.Value));
                }
                finally
                {
                    Marshal.Release(adapter);
                }
            }
            return found;
        }
        catch
        {
            return null;
        }
        finally
        {
            if (factory != IntPtr.Zero) Marshal.Release(factory);
        }
    }

    /// <summary>The adapter's outputs with AttachedToDesktop set; null on a failed call.</summary>
    private static int? AttachedOutputs(IntPtr adapter)
    {
        // Slot 7 is IDXGIAdapter::EnumOutputs, after IUnknown (3) and IDXGIObject (4).
        var enumOutputs = DxgiGpuAdapters.Method<EnumOutputsFn>(adapter, 7);
        int count = 0;
        for (uint o = 0; o < 16; o++)
        {
            int hr = enumOutputs(adapter, o, out IntPtr output);
            if (hr == NotFound)
                break;
            if (hr != 0 || output == IntPtr.Zero)
                return null;
            try
            {
                // Slot 7 is IDXGIOutput::GetDesc.
                if (DxgiGpuAdapters.Method<GetOutputDescFn>(output, 7)(output, out var desc) != 0)
                    return null;
                if (desc.AttachedToDesktop != 0)
                    count++;
            }
            finally
            {
                Marshal.Release(output);
            }
        }
        return count;
    }

    [DllImport("dxgi.dll", ExactSpelling = true)]
    private static extern int CreateDXGIFactory1(ref Guid riid, out IntPtr factory);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapters1Fn(IntPtr self, uint index, out IntPtr adapter);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDesc1Fn(IntPtr self, out AdapterDesc1 desc);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumOutputsFn(IntPtr self, uint index, out IntPtr output);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetOutputDescFn(IntPtr self, out OutputDesc desc);

    /// <summary>DXGI_ADAPTER_DESC1.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct AdapterDesc1
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public UIntPtr DedicatedVideoMemory;
        public UIntPtr DedicatedSystemMemory;
        public UIntPtr SharedSystemMemory;
        public uint LuidLow;
        public int LuidHigh;
        public uint Flags;
    }

    /// <summary>DXGI_OUTPUT_DESC.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OutputDesc
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public int Left, Top, Right, Bottom;
        public int AttachedToDesktop;
        public int Rotation;
        public IntPtr Monitor;
    }
}
