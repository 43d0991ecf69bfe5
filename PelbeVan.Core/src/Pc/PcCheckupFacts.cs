using System;
using System.Collections.Generic;
using PelbeVan.Core.Abstractions;

namespace PelbeVan.Core.Pc
{
    /// Broad machine inputs for the checkup. Every group is nullable; a group is null
    /// when its fact is absent or could not be read.
    public sealed record PcCheckupFacts
    {
        public IReadOnlyList<GpuOutputs> GpuOutputs { get; init; }
        public EdidInfo Edid { get; init; }
        public bool? BackgroundCapture { get; init; }
        public DiskSpace SystemDisk { get; init; }
        public IReadOnlyList<string> StartupPrograms { get; init; }
    }

    /// One place assembles the checkup facts. A read failure or a missing fact is a
    /// null group, never an exception that aborts the pure judge.
    public sealed class PcCheckupProbe
    {
        private readonly IRegistry _reg;
        private readonly IGpuOutputs _outputs;
        private readonly IMonitorEdid _edid;
        private readonly IStartupSource _startup;
        private readonly Func<DiskSpace> _disk;

        public PcCheckupProbe(
            IRegistry reg,
            IGpuOutputs outputs = null,
            IMonitorEdid edid = null,
            IStartupSource startup = null,
            Func<DiskSpace> disk = null)
        {
            // The same registry serves the capture read and the default EDID reader.
            _reg = reg;
            _outputs = outputs ?? new DxgiGpuOutputs();
            _edid = edid ?? new WindowsMonitorEdid(reg);
            _startup = startup ?? new WindowsStartupSource();
            _disk = disk ?? SystemDisk.Read;
        }

        /// <summary>
        /// Each group is guarded on its own, so one failed read nulls only its own group.
        /// </summary>
        public PcCheckupFacts Read() => new PcCheckupFacts
        {
            GpuOutputs = Try(_outputs.List),
            Edid = Try(() => PelbeVan.Core.Pc.Edid.Parse(_edid.Primary())),
            BackgroundCapture = TryBool(ReadCapture),
            SystemDisk = Try(_disk),
            StartupPrograms = Try(() => { var items = _startup.List(); return items == null ? null : StartupPrograms.Enabled(items); }),
        };

        /// A non-zero capture value means enabled; a missing or non-DWORD value is absent.
        private bool? ReadCapture()
        {
            var value = _reg.Get(RegHive.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled");
            if (value == null || value.Kind != RegKind.DWord) return null;
            // A conversion failure is caught by TryBool and reads as absent.
            return Convert.ToUInt32(value.Data) != 0;
        }

        /// <summary>
        /// The class constraint lets the catch return null. TryBool covers the nullable bool case.
        /// </summary>
        private static T Try<T>(Func<T> read) where T : class
        {
            try { return read(); } catch { return null; }
        }

        private static bool? TryBool(Func<bool?> read)
        {
            try { return read(); } catch { return null; }
        }
    }
}
