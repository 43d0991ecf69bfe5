using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace PelbeVan.Core.Traffic;

/// <summary>
/// The process table on Windows. Image paths come from QueryFullProcessImageNameW with limited
/// query rights, which also works for protected processes where MainModule fails; service hosts
/// are resolved with EnumServicesStatusExW. Every failure gives an empty or null answer.
/// </summary>
public sealed class WindowsProcessDirectory : IProcessDirectory
{
    public IReadOnlyList<ProcessEntry> Snapshot()
    {
        var list = new List<ProcessEntry>();
        Process[] all;
        try { all = Process.GetProcesses(); } catch { return list; }
        foreach (var p in all)
            using (p)
                try { list.Add(new ProcessEntry(p.Id, p.ProcessName, ImagePath(p.Id) ?? "")); } catch { }
        return list;
    }

    public ProcessEntry? Lookup(int pid)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            return new ProcessEntry(p.Id, p.ProcessName, ImagePath(pid) ?? "");
        }
        catch { return null; }
    }

    public string? FileDescription(string imagePath)
    {
        try { return FileVersionInfo.GetVersionInfo(imagePath).FileDescription; }
        catch { return null; }
    }

    /// <summary>Running Win32 services by hosting process, named by their display names.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<string>> Services()
    {
        var map = new Dictionary<int, List<string>>();
        if (!OperatingSystem.IsWindows()) return new Dictionary<int, IReadOnlyList<string>>();
        var scm = OpenSCManagerW(null, null, SC_MANAGER_ENUMERATE_SERVICE);
        if (scm == IntPtr.Zero) return new Dictionary<int, IReadOnlyList<string>>();
        var buf = IntPtr.Zero;
        try
        {
            uint resume = 0;
            EnumServicesStatusExW(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE, IntPtr.Zero, 0,
                out var needed, out _, ref resume, null);
            if (needed == 0) return new Dictionary<int, IReadOnlyList<string>>();
            // Room for services started between the two calls.
            var size = needed + 4096;
            buf = Marshal.AllocHGlobal((int)size);
            resume = 0;
            if (!EnumServicesStatusExW(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE, buf, size,
                    out _, out var count, ref resume, null))
                return new Dictionary<int, IReadOnlyList<string>>();
            var stride = Marshal.SizeOf<ENUM_SERVICE_STATUS_PROCESSW>();
            for (var i = 0; i < count; i++)
            {
                var e = Marshal.PtrToStructure<ENUM_SERVICE_STATUS_PROCESSW>(buf + i * stride);
                if (e.Status.ProcessId == 0) continue;
                var name = Marshal.PtrToStringUni(e.DisplayName) ?? Marshal.PtrToStringUni(e.ServiceName);
                if (string.IsNullOrEmpty(name)) continue;
                if (!map.TryGetValue((int)e.Status.ProcessId, out var names)) map[(int)e.Status.ProcessId] = names = [];
                names.Add(name);
            }
        }
        catch { }
        finally
        {
            if (buf != IntPtr.Zero) Marshal.FreeHGlobal(buf);
            CloseServiceHandle(scm);
        }
        return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<string>)kv.Value);
    }

    private static string? ImagePath(int pid)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            var len = sb.Capacity;
            return QueryFullProcessImageNameW(h, 0, sb, ref len) ? sb.ToString(0, len) : null;
        }
        finally { CloseHandle(h); }
    }

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    private const int SC_ENUM_PROCESS_INFO = 0;
    private const uint SERVICE_WIN32 = 0x30;
    private const uint SERVICE_ACTIVE = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct SERVICE_STATUS_PROCESS
    {
        public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode, ServiceSpecificExitCode,
            CheckPoint, WaitHint, ProcessId, ServiceFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ENUM_SERVICE_STATUS_PROCESSW
    {
        public IntPtr ServiceName;
        public IntPtr DisplayName;
        public SERVICE_STATUS_PROCESS Status;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageNameW(IntPtr process, uint flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr OpenSCManagerW(string? machine, string? database, uint access);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusExW(IntPtr scm, int infoLevel, uint serviceType, uint serviceState,
        IntPtr services, uint bufSize, out uint bytesNeeded, out uint servicesReturned, ref uint resumeHandle, string? groupName);

    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);
}
