/*
 * Walks the display adapters to the primary one attached to the desktop and takes its first active
 * monitor whose interface path parses. It then reads that monitor's binary EDID value from the
 * local machine registry, returning null on any miss or failure.
 */
using System;
using System.Runtime.InteropServices;
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Pc
{
    /// Finds the active primary monitor EDID. EnumDisplayDevices names the display adapter,
    /// attached output, and stable monitor instance path:
    /// SYSTEM\CurrentControlSet\Enum\DISPLAY\<adapter>\<instance>. The monitor driver stores its
    /// current EDID under that instance's Device Parameters key, where it can change with the
    /// physical hot plugged monitor.
    public sealed class WindowsMonitorEdid : IMonitorEdid
    {
        private const int AttachedToDesktop = 0x00000001;
        private const int PrimaryDevice = 0x00000004;
        /// <summary>
        /// Shares the value of AttachedToDesktop but is tested on monitor entries, not adapters.
        /// </summary>
        private const int MonitorActive = 0x00000001;
        /// <summary>
        /// Passed as the flags argument so DeviceID holds the device interface path that
        /// RegistryPathOf parses.
        /// </summary>
        private const uint GetDeviceInterfaceName = 0x00000001;
        private readonly IRegistry _reg;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DisplayDevice
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "EnumDisplayDevicesW")]
        private static extern bool EnumDisplayDevicesW(
            string device, uint index, ref DisplayDevice dd, uint flags);

        public WindowsMonitorEdid(IRegistry reg) { _reg = reg; }

        /// <summary>
        /// Each call gets a fresh struct with cb set to its marshalled size, which the API
        /// requires.
        /// </summary>
        private static DisplayDevice New() => new DisplayDevice
        {
            cb = Marshal.SizeOf<DisplayDevice>(),
            DeviceName = "", DeviceString = "", DeviceID = "", DeviceKey = "",
        };

        public byte[] Primary()
        {
            if (!OperatingSystem.IsWindows()) return null;
            try
            {
                // The 32-adapter and 8-output limits bound both loops, and a false return ends
                // either list early.
                for (uint source = 0; source < 32; source++)
                {
                    var adapter = New();
                    if (!EnumDisplayDevicesW(null, source, ref adapter, 0)) break;
                    if ((adapter.StateFlags & PrimaryDevice) == 0 ||
                        (adapter.StateFlags & AttachedToDesktop) == 0) continue;

                    for (uint output = 0; output < 8; output++)
                    {
                        var monitor = New();
                        if (!EnumDisplayDevicesW(adapter.DeviceName, output, ref monitor, GetDeviceInterfaceName)) break;
                        if ((monitor.StateFlags & MonitorActive) == 0) continue;
                        var key = MonitorEdid.RegistryPathOf(monitor.DeviceID);
                        if (key == null) continue;
                        var edid = _reg.Get(RegHive.LocalMachine, key, "EDID");
                        // The first active monitor with a parseable path decides the result, so a
                        // missing or non-binary EDID there returns null without trying later
                        // outputs.
                        return edid?.Kind == RegKind.Binary ? edid.Data as byte[] : null;
                    }

                    // Only the primary adapter is searched; if it has no usable monitor, later
                    // adapters are not tried.
                    return null;
                }
                return null;
            }
            catch { return null; }
        }
    }
}
