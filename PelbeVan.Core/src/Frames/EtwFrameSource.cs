/*
 * Collects frame intervals per process from a real-time ETW session and turns them into frame
 * statistics. Start stops any leftover session with the same name, starts a new one and enables
 * the provider in Dxgi. It then opens the session for real-time reading with OnEvent as the
 * callback and runs ProcessTrace on a background thread. OnEvent keeps, under _gate, the previous
 * timestamp and a FrameHistogram for each watched process ID, and adds each gap between two
 * matching events as milliseconds. Stop disposes the session and returns the stats of the process
 * whose histogram holds the most frames.
 */
using System.Runtime.InteropServices;

namespace PelbeVan.Core.Frames;

public sealed class EtwFrameSource : IFrameSource
{
    public const string DefaultSessionName = "PelbeVan-Frames";
    /// <summary>
    /// OnEvent compares each record's event ID with this value and ignores every record that does
    /// not match.
    /// </summary>
    private const ushort PresentStart = 42;

    private readonly object _gate = new();
    /// <summary>
    /// The first event for a PID only stores its timestamp, so N events give at most N-1 intervals.
    /// </summary>
    private readonly Dictionary<int, (long Last, FrameHistogram H)> _byPid = new();
    private HashSet<int> _pids = [];
    private ulong _session;
    /// <summary>
    /// Holds InvalidTrace except between a successful OpenTraceW and Dispose, which lets Dispose
    /// tell whether CloseTrace is needed.
    /// </summary>
    private ulong _trace = InvalidTrace;
    private Thread? _thread;
    private EventRecordCallback? _callback;   // kök tutulur, yoksa GC eder
    /// <summary>
    /// Volatile because the processing thread clears it while other threads read IsRunning.
    /// </summary>
    private volatile bool _running;
    /// <summary>
    /// Set only once the thread is launched, so after a failed Start, Dispose returns at once.
    /// </summary>
    private bool _started;

    public EtwFrameSource(string sessionName = DefaultSessionName) => SessionName = sessionName;

    public string SessionName { get; }
    public bool IsRunning => _running;

    public bool Start(IReadOnlyCollection<int> pids)
    {
        // If a capture is already running, this returns true without restarting and ignores the
        // new pids; on non-Windows or with no pids it returns false.
        if (!OperatingSystem.IsWindows() || _running || pids.Count == 0) return _running;
        // Clearing here drops the previous run's histograms, so Stop reports only this run.
        lock (_gate) { _pids = [.. pids]; _byPid.Clear(); }
        // A session still holding this name would make StartTraceW fail, so it is stopped first.
        StopSession(SessionName);

        var props = Properties.Allocate();
        try
        {
            // A nonzero status is treated as failure; the properties buffer is only needed for
            // this call, so the finally block frees it either way.
            if (StartTraceW(out _session, SessionName, props) != 0) return false;
        }
        finally { Marshal.FreeHGlobal(props); }

        var dxgi = Dxgi;
        // If enabling the provider fails, the session that was just created is stopped so it does
        // not stay alive.
        if (EnableTraceEx2(_session, ref dxgi, 1, 4, 2, 0, 0, 0) != 0)
        { StopSession(SessionName); return false; }

        // Stored in a field as well as in the struct, so native code always has a live delegate to
        // call.
        _callback = OnEvent;
        var logfile = new EVENT_TRACE_LOGFILE
        {
            LoggerName = SessionName,
            ProcessTraceMode = 256 | 0x10000000,
            EventRecordCallback = _callback,
        };
        _trace = OpenTraceW(ref logfile);
        if (_trace == InvalidTrace) { StopSession(SessionName); return false; }

        _running = true;
        _started = true;
        _thread = new Thread(() =>
        {
            // Exceptions are swallowed so that the thread always reaches the reset of _running
            // below.
            try { ProcessTrace([_trace], 1, 0, 0); }   // oturum kapanana dek bloklar
            catch { }
            _running = false;          // oturum kapandı (Dispose/StopSession)
        }) { IsBackground = true, Name = "PelbeVan frames", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
        return true;
    }

    /// <summary>
    /// Runs on the ProcessTrace thread for each event and reads EVENT_RECORD fields at the raw
    /// offsets in EventHeader; the catch keeps exceptions from reaching native code.
    /// </summary>
    private void OnEvent(nint record)
    {
        try
        {
            if ((ushort)Marshal.ReadInt16(record, EventHeader.Id) != PresentStart) return;
            var pid = Marshal.ReadInt32(record, EventHeader.ProcessId);
            var ts = Marshal.ReadInt64(record, EventHeader.TimeStamp);
            lock (_gate)
            {
                // Events from processes outside the watched set are dropped before _byPid is
                // touched.
                if (!_pids.Contains(pid)) return;
                if (_byPid.TryGetValue(pid, out var s))
                {
                    // Example: timestamps 1_000_000 and 1_166_667 give 166_667 × 0.0001 = 16.6667
                    // ms; the histogram ignores gaps of zero or less and counts gaps over 500 ms
                    // as pauses.
                    s.H.Add((ts - s.Last) * TicksToMs);
                    // The tuple is a value, so the new Last must be written back; H is the same
                    // histogram instance.
                    _byPid[pid] = (ts, s.H);
                }
                else _byPid[pid] = (ts, new FrameHistogram());
            }
        }
        catch { }
    }

    /// <summary>En çok sayfa çeviren süreci seçer — hangi FPS yazılırsa yazılsın doğru.</summary>
    public FrameStats? Stop()
    {
        // Dispose closes the session and waits up to three seconds for the processing thread
        // before the histograms are read.
        Dispose();
        // With no PID seen, FirstOrDefault yields a default tuple whose H is null, so the result
        // is null; Stats also returns null below 1000 frames.
        lock (_gate) return _byPid.Values.OrderByDescending(v => v.H.Frames).FirstOrDefault().H?.Stats();
    }

    /// <summary>
    /// Static so that a leftover session can be ended by name without an instance; the status is
    /// discarded and exceptions are swallowed.
    /// </summary>
    public static void StopSession(string sessionName = DefaultSessionName)
    {
        if (!OperatingSystem.IsWindows()) return;
        var props = Properties.Allocate();
        // Handle 0 leaves the session to be found by its name alone.
        try { ControlTraceW(0, sessionName, props, 1); }
        catch { }
        finally { Marshal.FreeHGlobal(props); }
    }

    public void Dispose()
    {
        // _started is cleared first, so a second call returns at once.
        if (!_started) return;
        _started = false;
        if (_trace != InvalidTrace)
        {
            try { CloseTrace(_trace); } catch { }
            _trace = InvalidTrace;       // kapanan tutamacı tekrar kapatma
        }
        StopSession(SessionName);        // CloseTrace→ProcessTrace döner
        // The wait is bounded; if the thread has not finished after three seconds, Dispose goes on
        // and forces _running to false.
        _thread?.Join(TimeSpan.FromSeconds(3));
        _running = false;
    }

    private static readonly Guid Dxgi = new("CA11C036-0102-4A2D-A6AD-F03CFED5D3C9");
    /// <summary>
    /// OpenTraceW returns this value on failure, and _trace uses it as the "no handle" marker.
    /// </summary>
    private const ulong InvalidTrace = ulong.MaxValue;
    /// <summary>Without PROCESS_TRACE_MODE_RAW_TIMESTAMP the event time arrives as system time, in 100-ns units.</summary>
    private const double TicksToMs = 1 / 10_000.0;

    // ---------- ETW yapıları (evntrace.h, x64) ----------

    /// <summary>EVENT_RECORD içindeki alan ofsetleri.</summary>
    private static class EventHeader
    {
        /// <summary>
        /// Byte offsets into the x64 EVENT_RECORD header; OnEvent reads the event ID, process ID
        /// and timestamp at these positions.
        /// </summary>
        public const int ProcessId = 12, TimeStamp = 16, Id = 40;
    }

    /// <summary>EVENT_TRACE_PROPERTIES içindeki alan ofsetleri.</summary>
    private static class EventTraceProperties
    {
        public const int WnodeBufferSize = 0, WnodeClientContext = 40, WnodeFlags = 44;
        public const int BufferSize = 48, MinimumBuffers = 52, MaximumBuffers = 56;
        public const int LogFileMode = 64, FlushTimer = 68;
        public const int LogFileNameOffset = 112, LoggerNameOffset = 116;
    }

    /// <summary>EVENT_TRACE_PROPERTIES ve arkasında iki ad için 4 KB.
    /// Ad ofsetleri yapının başından sayılır.</summary>
    private static class Properties
    {
        private const int StructSize = 120, NameBytes = 2048;
        /// <summary>
        /// 120 + 2048 × 2 = 4216 bytes: the logger name area starts at 120 and the log file name
        /// area at 2168.
        /// </summary>
        public const int Total = StructSize + NameBytes * 2;

        public static nint Allocate()
        {
            var p = Marshal.AllocHGlobal(Total);
            // Zero-fills the whole block so every field that is not written below is zero.
            for (var i = 0; i < Total; i++) Marshal.WriteByte(p, i, 0);
            // The size written here covers the name areas too, not just the 120-byte structure.
            Marshal.WriteInt32(p, EventTraceProperties.WnodeBufferSize, Total);
            Marshal.WriteInt32(p, EventTraceProperties.WnodeFlags, 0x00020000);
            Marshal.WriteInt32(p, EventTraceProperties.WnodeClientContext, 1);
            Marshal.WriteInt32(p, EventTraceProperties.BufferSize, 64);
            Marshal.WriteInt32(p, EventTraceProperties.MinimumBuffers, 4);
            Marshal.WriteInt32(p, EventTraceProperties.MaximumBuffers, 16);
            Marshal.WriteInt32(p, EventTraceProperties.LogFileMode, 256);
            Marshal.WriteInt32(p, EventTraceProperties.FlushTimer, 1);
            Marshal.WriteInt32(p, EventTraceProperties.LogFileNameOffset, StructSize + NameBytes);
            Marshal.WriteInt32(p, EventTraceProperties.LoggerNameOffset, StructSize);
            return p;
        }
    }

    /// <summary>
    /// EVENT_TRACE and the nested structures below give EVENT_TRACE_LOGFILE the field positions and
    /// size that OpenTraceW expects, even though Start sets only three of its fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE
    {
        public EVENT_TRACE_HEADER Header;
        public uint InstanceId;
        public uint ParentInstanceId;
        public Guid ParentGuid;
        public nint MofData;
        public uint MofLength;
        public uint ClientContext;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_HEADER
    {
        public ushort Size;
        public byte HeaderType;
        public byte MarkerFlags;
        public byte Type, Level;
        public ushort Version;
        public uint ThreadId, ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public uint KernelTime, UserTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_LOGFILE
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string? LogFileName;
        [MarshalAs(UnmanagedType.LPWStr)] public string? LoggerName;
        public long CurrentTime;
        public uint BuffersRead;
        public uint ProcessTraceMode;
        public EVENT_TRACE CurrentEvent;
        public TRACE_LOGFILE_HEADER LogfileHeader;
        public nint BufferCallback;
        public uint BufferSize, Filled, EventsLost;
        /// <summary>
        /// The delegate is marshalled as a native function pointer; _callback keeps it reachable.
        /// </summary>
        public EventRecordCallback? EventRecordCallback;
        public uint IsKernelTrace;
        public nint Context;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TRACE_LOGFILE_HEADER
    {
        public uint BufferSize, Version, ProviderVersion, NumberOfProcessors;
        public long EndTime;
        public uint TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten;
        public Guid LogInstanceGuid;
        public nint LoggerName, LogFileName;
        public TIME_ZONE_INFORMATION TimeZone;
        public long BootTime, PerfFreq, StartTime;
        public uint ReservedFlags, BuffersLost;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TIME_ZONE_INFORMATION
    {
        public int Bias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string StandardName;
        public SYSTEMTIME StandardDate;
        public int StandardBias;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DaylightName;
        public SYSTEMTIME DaylightDate;
        public int DaylightBias;
    }

    private struct SYSTEMTIME
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventRecordCallback(nint eventRecord);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartTraceW(out ulong sessionHandle, string sessionName, nint properties);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int ControlTraceW(ulong sessionHandle, string sessionName, nint properties, uint controlCode);

    [DllImport("advapi32.dll")]
    private static extern int EnableTraceEx2(ulong traceHandle, ref Guid providerId, uint controlCode,
        byte level, ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, nint enableParameters);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILE logfile);

    /// <summary>
    /// Blocks the calling thread until the session ends, which is why Start calls it on its own
    /// thread.
    /// </summary>
    [DllImport("advapi32.dll")]
    private static extern int ProcessTrace(ulong[] handleArray, uint handleCount, nint startTime, nint endTime);

    [DllImport("advapi32.dll")]
    private static extern int CloseTrace(ulong traceHandle);
}
