using System.Runtime.InteropServices;

namespace PelbeVan.Core.Pc;

/// <summary>
/// Asks DXGI for the machine's display adapters and, for each, how many of its outputs are attached
/// to the desktop: the enumeration of <see cref="DxgiGpuAdapters"/>, plus IDXGIAdapter::EnumOutputs.
/// </summary>
public sealed class DxgiGpuOutputs : IGpuOutputs
{
    /// <summary>DXGI_ERROR_NOT_FOUND — the end of the output list.</summary>
    private const int NotFound = unchecked((int)0x887A0002);

    /// <summary>Every adapter with its attached outputs; null when DXGI cannot be reached.</summary>
    public IReadOnlyList<GpuOutputs>? List()
    {
        var attached = new List<int>();
        var adapters = DxgiGpuAdapters.List(adapter =>
        {
            if (AttachedOutputs(adapter) is not { } n) return false;
            attached.Add(n);
            return true;
        });
        return adapters?.Select((a, i) => new GpuOutputs(a.Name, a.VendorId, a.Software, a.Luid, attached[i])).ToList();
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

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumOutputsFn(IntPtr self, uint index, out IntPtr output);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetOutputDescFn(IntPtr self, out OutputDesc desc);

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
