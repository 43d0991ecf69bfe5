using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace PelbeVan.Core.Traffic;

/// <summary>Windows kernel-level per-process traffic via ETW. TCP/UDP send/receive on both IP families,
/// exact per-packet byte counts, no driver of our own. Needs administrator (a kernel trace).</summary>
public sealed class EtwTrafficSource : ITrafficSource, IDisposable
{
    /// <summary>The Microsoft-Windows-Kernel-Network provider.</summary>
    private static readonly Guid KernelNetwork = new("7DD42A49-5329-4832-8DFD-43D979153A88");
    public const string DefaultSessionName = "PelbeVan-Network";
    private const ulong KeywordIpv4 = 16;
    private const ulong KeywordIpv6 = 32;
    private readonly object _gate = new();

    /// <summary>
    /// Per-PID byte sums since the last Drain. Both the event callback and Drain touch it only
    /// under _gate, and Drain replaces it rather than clearing it.
    /// </summary>
    private Dictionary<int, (long Sent, long Recv)> _acc = [];
    private ulong _session, _trace = InvalidTrace;
    private Thread? _thread;
    private EventRecordCallback? _callback;   // kept alive: the trace holds it while we run
    private volatile bool _running;
    private long _eventsLost;

    public string SessionName { get; }
    public bool IsRunning => _running;
    public long EventsLost => Interlocked.Read(ref _eventsLost);

    /// <summary>Raised (on the thread pool) the first time traffic is seen for a PID.</summary>
    public event Action<int>? ProcessSeen;

    public EtwTrafficSource(string sessionName = DefaultSessionName) => SessionName = sessionName;

    /// <summary>Starts the kernel session and the consumer thread. Idempotent; false when it
    /// cannot start (not administrator, or another trace of ours is alive but unowned).</summary>
    public bool Start()
    {
        if (!OperatingSystem.IsWindows() || _running)
            return _running;

        StopSession(SessionName);   // clear anything left behind by a killed run

        IntPtr props = Properties.Allocate();
        try
        {
            int err = StartTraceW(out _session, SessionName, props);
            // Properties.Reset rebuilds the header before the retry, so the second call gets a
            // freshly filled buffer and not whatever the first call left in it.
            if (err == ErrorAlreadyExists)                     // reuse it
            {
                StopSession(SessionName);
                Properties.Reset(props);
                err = StartTraceW(out _session, SessionName, props);
            }
            // Any other error means no session was created, so there is nothing to stop and
            // _running stays false.
            if (err != 0)
                return false;
        }
        finally { Marshal.FreeHGlobal(props); }

        // One keyword per IP family: the send/receive events of both.
        Guid provider = KernelNetwork;
        int enabled = EnableTraceEx2(_session, ref provider, 1 /*eventcontrol enable*/, 4, KeywordIpv4 | KeywordIpv6, 0, 0, IntPtr.Zero);
        if (enabled != 0)
        {
            // Enabling the provider failed, so the session just started is stopped here rather
            // than left running with nothing to drain it.
            StopSession(SessionName);
            return false;
        }

        // The field is what keeps the delegate alive. Marshaling it into the logfile struct hands
        // native code a function pointer, which does not stop the GC from collecting the delegate.
        _callback = OnEvent;
        var logfile = new EVENT_TRACE_LOGFILE
        {
            LoggerName = SessionName,
            ProcessTraceMode = 0x00000100u | 0x10000000u,    // REAL_TIME | EVENT_RECORD
            EventRecordCallback = _callback
        };
        _trace = OpenTraceW(ref logfile);
        if (_trace == InvalidTrace)
        {
            StopSession(SessionName);
            return false;
        }

        // _running is set before the thread starts so IsRunning is already true when Start
        // returns. _started tells Dispose there is a trace and session to tear down.
        _running = true;
        _started = true;
        _thread = new Thread(() =>                                 // consumer thread: works until the
        {                                                        // session dies
            // ProcessTrace blocks until the session stops or fails. Exceptions are swallowed so
            // this background thread cannot end the process, and _running drops to false either
            // way.
            ulong[] handles = [_trace];
            try { ProcessTrace(handles, 1, IntPtr.Zero, IntPtr.Zero); }
            catch { }
            _running = false;
        }) { IsBackground = true, Name = "PelbeVan ETW", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
        return true;
    }

    /// <summary>Stops the kernel session behind this trace (from any process; needs
    /// administrator). The one way to clear a trace that a killed run left behind.</summary>
    public static void StopSession(string sessionName = DefaultSessionName)
    {
        if (!OperatingSystem.IsWindows())
            return;
        IntPtr props = Properties.Allocate();
        // A zero handle plus the name addresses the session by name, so this can stop one started
        // by another process.
        try { ControlTraceW(0, sessionName, props, 1 /* EVENT_TRACE_CONTROL_STOP */); }
        catch { }
        finally { Marshal.FreeHGlobal(props); }
    }

    /// <summary>True when a kernel trace with this name still exists (it must have been stopped
    /// on exit; a leftover one keeps draining and starves the next run).</summary>
    public static bool SessionExists(string sessionName = DefaultSessionName)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        IntPtr props = Properties.Allocate();
        // Zero means the query succeeded, which is taken as "the session exists"; any error or
        // exception reads as absent.
        try { return ControlTraceW(0, sessionName, props, 0 /* EVENT_TRACE_CONTROL_QUERY */) == 0; }
        catch { return false; }
        finally { Marshal.FreeHGlobal(props); }
    }

    /// <summary>Reads the session's lost-event and lost-realtime-buffer counters.</summary>
    private void RefreshEventsLost()
    {
        if (!_running)
            return;
        IntPtr props = Properties.Allocate();
        try
        {
            // Both counters are widened from unsigned 32-bit before adding, so the sum cannot
            // wrap: 4,000,000,000 + 1 gives 4,000,000,001.
            if (ControlTraceW(0, SessionName, props, 0) == 0)   // QUERY
                Interlocked.Exchange(ref _eventsLost,
                    (uint)Marshal.ReadInt32(props, Properties.OffsetLostData) + (long)(uint)Marshal.ReadInt32(props, Properties.OffsetLostRealtime));
        }
        catch { }
        finally { Marshal.FreeHGlobal(props); }
    }

    /// <summary>Atomically swaps the accumulator + copies it.</summary>
    public IReadOnlyList<ProcessBytes> Drain()
    {
        // Each query is a kernel call, so it runs at most every 30 s. _lastLostQuery starts at
        // DateTime.MinValue, so the first Drain always queries.
        if (DateTime.UtcNow - _lastLostQuery > TimeSpan.FromSeconds(30))
        {
            _lastLostQuery = DateTime.UtcNow;
            RefreshEventsLost();
        }
        Dictionary<int, (long, long)> taken;
        lock (_gate)
        {
            // Only the swap happens under the lock; the list is built outside it so event
            // callbacks aren't held up. The new map is sized to last interval's PID count, at
            // least 16 (200 PIDs last time gives capacity 200).
            taken = _acc;
            _acc = new(Math.Max(16, taken.Count));
        }
        var list = new List<ProcessBytes>(taken.Count);
        foreach (var (pid, (sent, recv)) in taken)
            list.Add(new(pid, sent, recv));
        return list;
    }

    private void OnEvent(IntPtr record)
    {
        try
        {
            // These offsets match the 64-bit EVENT_RECORD layout only.
            var id = (ushort)Marshal.ReadInt16(record, OffsetEventId);
            bool send, v6;
            switch (id)
            {
                case 10: case 42: send = true;  v6 = false; break;  // IPv4 send (TCP, UDP)
                case 11: case 43: send = false; v6 = false; break;
                case 26: case 58: send = true;  v6 = true;  break;  // IPv6 send (TCP, UDP)
                case 27: case 59: send = false; v6 = true;  break;
                default: return;
            }
            ushort dataLen = (ushort)Marshal.ReadInt16(record, OffsetUserDataLength);
            IntPtr data = Marshal.ReadIntPtr(record, OffsetUserData);
            // The minimum payload is what the reads below touch. IPv4 needs pid 4 + size 4 + two
            // 4-byte addresses = 16 bytes; IPv6 needs 8 + 16 + 16 = 40.
            if (data == IntPtr.Zero || dataLen < (v6 ? 40 : 16))
                return;
            int pid = Marshal.ReadInt32(data, 0);
            // Read as unsigned so a size above int.MaxValue cannot subtract from the totals.
            uint size = (uint)Marshal.ReadInt32(data, 4);

            // Addresses (network byte order): v4 at +8 and +12; v6 at +8 and +24.
            if (IsLoopback(data, v6)) return;
            // Counts only recognised, non-loopback events.
            Interlocked.Increment(ref EventsProcessed);
            bool fresh;
            lock (_gate)
            {
                // fresh is true for a PID's first counted event. Clearing at 65536 entries bounds
                // memory, and ProcessSeen then fires again for PIDs seen after the clear.
                fresh = _seen.Add(pid);
                if (_seen.Count > 65536) _seen.Clear();
                _acc.TryGetValue(pid, out var cur);
                _acc[pid] = send ? (cur.Sent + size, cur.Recv) : (cur.Sent, cur.Recv + size);
            }
            if (fresh)
            {
                // The handler is copied so a concurrent unsubscribe can't null it between the
                // check and the call. It runs on the pool so the trace callback never waits on a
                // subscriber.
                var seen = ProcessSeen;
                if (seen is not null)
                    ThreadPool.UnsafeQueueUserWorkItem(_ =>
                    {
                        try { seen(pid); } catch { }
                    }, null);
            }
        }
        catch { }
    }

    /// <summary>True for loopback traffic (127.0.0.0/8, ::1), which is not counted.</summary>
    private static bool IsLoopback(IntPtr data, bool v6)
    {
        static bool IsV6Loop(IntPtr a, int off)
        {
            // ::1 is fifteen zero bytes followed by 1. Traffic is skipped when either the source
            // or the destination address is loopback.
            for (int i = 0; i < 15; i++)
                if (Marshal.ReadByte(a, off + i) != 0) return false;
            return Marshal.ReadByte(a, off + 15) == 1;
        }
        if (!v6)
            return Marshal.ReadByte(data, 8) == 127 || Marshal.ReadByte(data, 12) == 127;
        return IsV6Loop(data, 8) || IsV6Loop(data, 24);
    }

    public void Dispose()
    {
        // _started is only set after a full Start. Failed starts have already stopped their own
        // session.
        if (!_started) return;        // never started — constructing the source can't touch the trace
        _started = false;
        if (_trace != InvalidTrace)
        {
            try { CloseTrace(_trace); } catch { }
            _trace = InvalidTrace;
        }
        // StopTrace also breaks the consumer's ProcessTrace call.
        StopSession(SessionName);
        // The wait is capped at 3 s so Dispose can't hang. _running is cleared even if the thread
        // is still inside ProcessTrace.
        _thread?.Join(TimeSpan.FromSeconds(3));
        _running = false;
    }

    // ----------------------------------------------------------------- trace properties
    /// <summary>EVENT_TRACE_PROPERTIES buffer with room for the log file and logger names.</summary>
    private static class Properties
    {
        const int StructSize = 120;
        /// <summary>
        /// Room for 1024 UTF-16 chars per name, 2048 bytes. Total = 120 + 2 × 2048 = 4216 bytes.
        /// </summary>
        const int NameBytes = 1024 * sizeof(char);
        public const int Total = StructSize + 2 * NameBytes; // 2 strings
        public static IntPtr Allocate() { var p = Marshal.AllocHGlobal(Total); Reset(p); return p; }
        public static void Reset(IntPtr p)
        {
            // The whole buffer is zeroed first so reuse before a retry carries nothing over from
            // an earlier call.
            for (int i = 0; i < Total; i++) Marshal.WriteByte(p, i, 0);
            Marshal.WriteInt32(p, 0, Total);   // WNODE_HEADER  BufferSize
            Marshal.WriteInt32(p, 44, 0x00020000); // WNODE_FLAG_TRACED_GUID (EVENT_TRACE_PROPERTIES header flags)
            Marshal.WriteInt32(p, 40, 1);      // ClientContext: QPC timestamps
            Marshal.WriteInt32(p, 48, 0x40);   // BufferSize (KB)
            Marshal.WriteInt32(p, 52, 4);      // MinimumBuffers
            Marshal.WriteInt32(p, 56, 16);     // MaximumBuffers
            Marshal.WriteInt32(p, 64, 0x100);  // LogFileMode   REAL_TIME
            Marshal.WriteInt32(p, 68, 1);      // FlushTimer   seconds
            // The logger name sits at 120, right after the struct, and the log file name at 120 +
            // 2048 = 2168.
            Marshal.WriteInt32(p, 112, StructSize + NameBytes); // LogFileNameOffset
            Marshal.WriteInt32(p, 116, StructSize);            // LoggerNameOffset
        }
        public const int OffsetLostData = 88, OffsetLostRealtime = 100;
    }

    // ------------------------------------------------------------- native declarations
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int StartTraceW(out ulong sessionHandle, string sessionName, IntPtr properties);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
    private static extern int ControlTraceW(ulong sessionHandle, string sessionName, IntPtr properties, uint controlCode);
    [DllImport("advapi32.dll")]
    private static extern int EnableTraceEx2(ulong traceHandle, ref Guid providerId, uint controlCode, byte level, ulong matchAnyKeyword, ulong matchAllKeyword, uint timeout, IntPtr enableParameters);
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ulong OpenTraceW(ref EVENT_TRACE_LOGFILE logfile);
    [DllImport("advapi32.dll")]
    private static extern int ProcessTrace(ulong[] handleArray, uint handleCount, IntPtr startTime, IntPtr endTime);
    [DllImport("advapi32.dll")]
    private static extern int CloseTrace(ulong traceHandle);

    [StructLayout(LayoutKind.Sequential)] private struct SYSTEMTIME { public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct TIME_ZONE_INFORMATION { public int Bias; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string StandardName; public SYSTEMTIME StandardDate; public int StandardBias; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DaylightName; public SYSTEMTIME DaylightDate; public int DaylightBias; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_HEADER
    {
        public ushort Size;
        public byte HeaderType, MarkerFlags;
        public byte Type, Level; public ushort Version;
        public uint ThreadId, ProcessId;
        public long TimeStamp;
        public Guid Guid;
        public uint KernelTime, UserTime;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE
    {
        public EVENT_TRACE_HEADER Header;
        public uint InstanceId, ParentInstanceId;
        public Guid ParentGuid;
        public IntPtr MofData;
        public uint MofLength;
        public uint ClientContext;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void EventRecordCallback(IntPtr eventRecord);   // EVENT_RECORD*

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TRACE_LOGFILE_HEADER
    {
        public uint BufferSize, Version, ProviderVersion, NumberOfProcessors;
        public long EndTime;                                // LARGE_INTEGER
        public uint TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten;
        public Guid LogInstanceGuid;
        public IntPtr LoggerName, LogFileName;
        public TIME_ZONE_INFORMATION TimeZone;
        public long BootTime, PerfFreq, StartTime;          // LARGE_INTEGERs
        public uint ReservedFlags, BuffersLost;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct EVENT_TRACE_LOGFILE
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string LogFileName;
        [MarshalAs(UnmanagedType.LPWStr)] public string LoggerName;
        public long CurrentTime;                            // LARGE_INTEGER
        public uint BuffersRead, ProcessTraceMode;
        public EVENT_TRACE CurrentEvent;
        public TRACE_LOGFILE_HEADER LogfileHeader;
        public IntPtr BufferCallback;
        public uint BufferSize, Filled, EventsLost;
        public EventRecordCallback EventRecordCallback;
        public uint IsKernelTrace;
        public IntPtr Context;
    }
    private const ulong InvalidTrace = ulong.MaxValue;
    public long EventsProcessed;
    private readonly HashSet<int> _seen = [];
    // EVENT_RECORD offsets (64-bit): EventDescriptor.Id, UserDataLength, UserData
    private const int OffsetEventId = 40, OffsetUserDataLength = 86, OffsetUserData = 96;
    private DateTime _lastLostQuery;
    private bool _started;
    private const int ErrorAlreadyExists = 183;
}
