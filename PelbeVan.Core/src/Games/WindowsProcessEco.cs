using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PelbeVan.Core.Games;

/// <summary>
/// La palanca de asignación de eco sobre Windows de verdad, a través de las
/// APIs publicadas: <c>SetProcessInformation</c>
/// con la clase <c>ProcessPowerThrottling</c> y <c>SetPriorityClass</c> a
/// <c>BelowNormal</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Dos filtros, ambos a la vista</b>: solo nuestra lista de candidatos — el
/// juego, el motor de juego y cualquier proceso del sistema ni se miran — y
/// <c>Open</c> <em>no abre</em> el proceso si su PID ya no apunta al mismo
/// arranque confirmado. La reutilización de PID entre el diagnóstico y la
/// palanca es real; un eco mal aplicado sobre otro proceso no se reversa.
/// </para>
/// </remarks>
public sealed class WindowsProcessEco : IProcessEco
{
    /// <summary>
    /// Access is limited to the two rights the lever uses. Limited query covers creation time,
    /// priority and throttling reads, and set-information covers the writes.
    /// </summary>
    const uint ProcessSetInformation = 0x0200;
    const uint ProcessQueryLimitedInformation = 0x1000;
    const int ProcessPowerThrottling = 4;
    const uint BelowNormal = 0x4000;

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessInformation(IntPtr h, int cls, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessInformation(IntPtr h, int cls, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetPriorityClass(IntPtr h);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetPriorityClass(IntPtr h, uint cls);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(IntPtr h, out long creation, out long exit, out long kernel, out long user);

    /// <summary>
    /// Three uint fields make 12 bytes. This size is passed with every get and set call on the
    /// throttling class.
    /// </summary>
    static int StateSize => Marshal.SizeOf<PowerThrottlingState>();

    public IReadOnlyList<RunningApp> Find(IReadOnlyCollection<string> exes)
    {
        var found = new List<RunningApp>();
        // Names outside the candidate list, or on the protected list, are never looked up at all.
        foreach (var exe in exes.Where(Allowed))
        {
            Process[] processes;
            try { processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)); }
            catch { continue; }                 // otro usuario, ya salió, etc.

            foreach (var p in processes)
            {
                using (p)
                {
                    var h = OpenProcess(ProcessQueryLimitedInformation, false, p.Id);
                    // A process that cannot be opened for query has no readable start time, so it
                    // is left out rather than tracked without an identity.
                    if (h == IntPtr.Zero) continue;
                    try
                    {
                        if (StartOf(h) is { } start)        // sin inicio no hay identidad — queda fuera
                            found.Add(new RunningApp(p.Id, exe, start));
                    }
                    finally { CloseHandle(h); }
                }
            }
        }
        return found;
    }

    /// <summary>
    /// Los 100 nanosegundos de <c>CreationTime</c> envejecen tanto como el
    /// arranque del sistema — eso es identidad, no ruido.
    /// </summary>
    static DateTime? StartOf(IntPtr h) =>
        GetProcessTimes(h, out long creation, out _, out _, out _)
            ? DateTime.FromFileTimeUtc(creation)
            : null;

    /// <summary>
    /// Solo lo que está en la lista de candidatos y nunca lo que figura como
    /// protegido.
    /// </summary>
    static bool Allowed(string exe) =>
        BackgroundEco.Candidates.Contains(exe, StringComparer.OrdinalIgnoreCase) &&
        !BackgroundEco.Protected.Contains(exe, StringComparer.OrdinalIgnoreCase);

    /// <summary>Abre con los derechos acotados a consultar y fijar el eco, y solo si el PID sigue siendo el identificado.</summary>
    /// <param name="app">Identidad confirmada por <c>Find</c>.</param>
    /// <param name="gone">
    /// Si es <c>true</c>, el proceso <b>ya no existe</b> — y un fracaso de
    /// apertura se lee distinto si está ausente o si apunta a otro arranque
    /// (en ese segundo caso el PID lo reutilizó otro y la palanca no debe
    /// saltar). Sin esto, un lector no distinguía "se cerró solo" de "no pude
    /// tocarlo" y antes lo contaba como fallo.
    /// </param>
    static IntPtr Open(RunningApp app, out bool gone)
    {
        gone = !Allowed(app.Exe);
        if (!Allowed(app.Exe)) return IntPtr.Zero;          // blindaje #1: la lista previa se mira aquí
        var h = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, app.Pid);
        if (h == IntPtr.Zero)
        {
            // ESTA es la muerte de los 'Falló' de un juego de Steam: el acceso
            // se pide el arranque, y Steam lanza el juego y se retira — un pie,
            // nuestro intento y su salida en la misma cadencia de ráfaga. Sin
            // este diagnóstico, volver a pedirlo por el PID cosido salía igual
            // de muerto y la sesión lo cerraba como 'Falló' — letra negra sobre
            // un proceso al que le escribimos media palanca mientras se iba.
            gone = !StillListed(app);
            return h;
        }
        // The PID may have been reused since Find. Only an exact creation-time match proves this
        // is the same launch, and a mismatch sets gone.
        if (StartOf(h) is { } start && start == app.StartUtc) return h;  // blindaje #2
        CloseHandle(h);
        gone = true;                                          // el PID apunta a otro arranque:
        return IntPtr.Zero;                                   // lo reutilizó otro y no era nuestro
    }

    /// <summary>
    /// ¿Sigue vivo alguien con esa imagen y ese PID? — para que un fallo de
    /// apertura se lea como <c>Gone</c> cuando el candidato se ha ido solo.
    /// Sin privilegios se puede preguntar por la lista de procesos; mirar el
    /// handle no, y un falso <c>true</c> aquí solo aplaza el aviso a la
    /// siguiente pasada — jamás esconde un fallo real.
    /// </summary>
    static bool StillListed(RunningApp app)
    {
        // Every Process from the lookup is disposed whether or not it matched. Any exception
        // returns true, so a doubtful state is reported as Failed, not Gone.
        try
        {
            var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(app.Exe));

            bool any = processes.Any(p => p.Id == app.Pid);
            foreach (var p in processes) p.Dispose();
            return any;
        }
        catch { return true; }                              // estado dudoso -> defensa (conservadora)
    }

    /// <summary>
    /// Información con la clase <c>ProcessPowerThrottling</c> solo si el
    /// proceso es accesible y ya expone una configuración — si no la expone,
    /// no hay nada sobre lo que volver y el origen queda en <c>null</c>,
    /// nunca un &quot;restablecido&quot; inventado.
    /// </summary>
    public EcoOrigin? ReadOrigin(RunningApp app)
    {
        var h = Open(app, out bool _);
        if (h == IntPtr.Zero) return null;
        try
        {
            // GetPriorityClass returns 0 on failure. Without a real priority there is nothing to
            // go back to, so no origin is recorded.
            if (GetPriorityClass(h) is var prio && prio == 0) return null;
            // Version 1 is the structure version the throttling API expects; the read fills in
            // both masks.
            var info = new PowerThrottlingState { Version = 1 };
            return GetProcessInformation(h, ProcessPowerThrottling, ref info, StateSize)
                ? new EcoOrigin((int)prio, info.ControlMask, info.StateMask)
                : null;
        }
        finally { CloseHandle(h); }
    }

    public bool ApplyEco(RunningApp app, EcoOrigin origin)
    {
        var h = Open(app, out bool _);
        if (h == IntPtr.Zero) return false;
        try
        {
            // Bit 1 is execution-speed throttling. Setting it in both masks turns it on
            // explicitly, while OR keeps every other bit the origin already had; for example, an
            // origin of 0/0 becomes 1/1.
            var info = new PowerThrottlingState
            {
                Version = 1,
                ControlMask = origin.ThrottleControl | ExecutionSpeed,   // la bandera al menos está bajo su mando
                StateMask = origin.ThrottleState | ExecutionSpeed,
            };
            // 32, 128 and 32768 are Normal, High and AboveNormal. Any other class is left as it
            // is, and that branch still counts as success.
            return SetProcessInformation(h, ProcessPowerThrottling, ref info, StateSize)
                && (origin.Priority is 32 or 128 or 32768      // solo desciende desde Normal o más
                    ? SetPriorityClass(h, BelowNormal)
                    : true);                                    // ya está más abajo — dejar como está
        }
        finally { CloseHandle(h); }
    }

    public EcoRestore RestoreOrigin(RunningApp app, EcoOrigin origin)
    {
        var h = Open(app, out bool gone);
        // When the open fails, gone separates a process that has left, or whose PID now names
        // another launch, from one that is still there but could not be opened.
        if (h == IntPtr.Zero)
            // El proceso ya no existe: no pudimos tocarlo, pero el juego lo mide
            // la diagnosis, no nuestra letra negra de 'Falló'.
            return gone ? EcoRestore.Gone : EcoRestore.Failed;
        try
        {
            var info = new PowerThrottlingState { Version = 1, ControlMask = origin.ThrottleControl, StateMask = origin.ThrottleState };
            // The single & evaluates both calls, so priority is still restored when the throttling
            // write fails. Either failure reports Failed.
            return SetProcessInformation(h, ProcessPowerThrottling, ref info, StateSize) &
                   SetPriorityClass(h, (uint)origin.Priority) ? EcoRestore.Restored : EcoRestore.Failed;
        }
        finally { CloseHandle(h); }
    }

    // Compatibilidad con implementaciones mínimas del contrato anterior.  La
    // sesión importante usa EcoOrigin con tres números exactos.
    public int? SetEco(RunningApp app) => ReadOrigin(app) is { } origin && ApplyEco(app, origin) ? origin.Priority : null;

    /// <summary>
    /// Zero masks return throttling control to the system default rather than to any earlier
    /// explicit setting.
    /// </summary>
    public bool Restore(RunningApp app, int priority) =>
        RestoreOrigin(app, new EcoOrigin(priority, 0, 0)) == EcoRestore.Restored;

    [StructLayout(LayoutKind.Sequential)]
    struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    const uint ExecutionSpeed = 0x1;
}
