/*
 * Maps a monitor device interface path to its registry Enum key. It also compares the current
 * display mode with the EDID's best refresh rate at that resolution, and returns null when the
 * answer can't be judged.
 */
using System.Text.RegularExpressions;

namespace PelbeVan.Core.Pc
{
    /// Pure parts of the primary-monitor EDID flow.
    public static class MonitorEdid
    {
        public const int HighRefreshMin = 70;

        private static readonly Regex InterfacePath = new Regex(
            @"^\\\\\?\\DISPLAY#([A-Za-z0-9_]{1,32})#([A-Za-z0-9&_.\-]{1,128})#\{[0-9A-Fa-f\-]{36}\}$",
            RegexOptions.Compiled);

        public static string RegistryPathOf(string deviceInterface)
        {
            if (deviceInterface == null) return null;
            var match = InterfacePath.Match(deviceInterface.Trim());
            if (!match.Success) return null;
            return $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{match.Groups[1].Value}\{match.Groups[2].Value}\Device Parameters";
        }

        public static int? CappedMonitorHz(DisplayInfo display, EdidInfo edid)
        {
            // Only displays whose best rate at this resolution is 60 Hz or less are judged. An
            // EDID rate of 144 returns 144, and 65 returns null.
            if (display == null || edid == null || display.MaxHzSameResolution > 60) return null;
            var hz = edid.MaxHzAt(display.Width, display.Height);
            return hz.HasValue && hz.Value >= HighRefreshMin ? hz : null;
        }

        public static bool? ReachesMonitorMax(DisplayInfo display, EdidInfo edid)
        {
            if (display == null || edid?.MaxHzAt(display.Width, display.Height) is not int expected) return null;
            // An EDID range limit more than 1.5 above both rates makes the result unknown. For
            // example, expected 144, display 144 and range 165 exceed 145.5, so the result is
            // null.
            if (edid.RangeMaxHz is int range && range > System.Math.Max(expected, display.MaxHzSameResolution) + 1.5)
                return null;
            return display.MaxHzSameResolution >= expected - 1;
        }
    }
}
