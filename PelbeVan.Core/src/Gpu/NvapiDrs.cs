using System.Runtime.InteropServices;
using PelbeVan.Core.Services;

namespace PelbeVan.Core.Gpu;

/// <summary>
/// Direct NVAPI driver-settings (DRS) access: loads the driver's NVAPI library, opens a session,
/// finds the game's existing driver profile and reads, sets or deletes single DWORD settings on it.
/// The pack never creates a profile; a missing driver or profile is a supportable "not applicable".
/// Windows x64 only.
/// </summary>
public sealed class NvapiDrs : INvidiaDrs
{
    /// <summary>
    /// StrBytes is 2048 two-byte chars, the buffer size Name builds.
    /// </summary>
    private const int StrBytes = 4096, SettingSize = 12320, AppSize = 20492;   // struct sizes
    /// <summary>
    /// 0x13020 = 12320 | 1 &lt;&lt; 16 and 0x4500C = 20492 | 4 &lt;&lt; 16, so each version word
    /// also carries its struct size.
    /// </summary>
    private const uint SettingVer = 0x13020, AppVer = 0x4500C;                 // NVDRS struct versions (size | version << 16)
    private const int OffSettingId = StrBytes + 4, OffSettingType = StrBytes + 8, OffLocation = StrBytes + 12, OffCurrent = 8220;
    /// <summary>
    /// Read treats this status as Absent, and Delete treats it as success.
    /// </summary>
    private const int StatusSettingNotFound = -160;

    private nint _lib, _session;
    private QueryInterface? _qi;

    /// <summary>Resolves an NVAPI function through <c>nvapi_QueryInterface</c>; null when the driver lacks it.</summary>
    private T? Fn<T>(uint id) where T : Delegate
    {
        var p = _qi!(id);
        return p == 0 ? default : Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    public bool Open()
    {
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) return false;
        try
        {
            // Library load and init run once per instance. Later Opens only create a session.
            if (_lib == 0)
            {
                var path = Path.Combine(Environment.SystemDirectory, "nvapi64.dll");
                if (!File.Exists(path) || !NativeLibrary.TryLoad(path, out _lib)) return false;
                if (!NativeLibrary.TryGetExport(_lib, "nvapi_QueryInterface", out var qi)) return false;
                _qi = Marshal.GetDelegateForFunctionPointer<QueryInterface>(qi);
                var init = Fn<Init>(0x0150E828); if (init?.Invoke() != 0) return false;
            }

            // A fresh session per Open; the driver's settings are loaded into it before any read.
            var create = Fn<CreateSession>(0x0694D52E);
            // Each Open replaces _session, so callers Close before opening again.
            if (create is null || create(out _session) != 0) return false;
            var load = Fn<SessionOp>(0x375DBD6B);
            return load?.Invoke(_session) == 0;
        }
        catch { return false; }
    }

    /// <summary>NVAPI strings are fixed 2048-char wide buffers, NUL-terminated.</summary>
    private static ushort[] Name(string s)
    {
        var a = new ushort[2048];
        // Copying at most 2047 chars leaves the last slot zero as the terminator. Longer names are
        // cut.
        for (int i = 0; i < Math.Min(s.Length, 2047); i++) a[i] = s[i];
        return a;
    }

    /// <summary>
    /// Returns 0 on any failure. The handle belongs to the current session, so it is looked up
    /// afresh on every call.
    /// </summary>
    private nint Profile(string exe)
    {
        var find = Fn<FindApp>(0xEEE566B2); if (find is null) return 0;
        var app = Marshal.AllocHGlobal(AppSize);
        try
        {
            Zero(app, AppSize);
            Marshal.WriteInt32(app, 0, unchecked((int)AppVer));
            return find(_session, Name(exe), out var p, app) == 0 ? p : 0;
        }
        finally { Marshal.FreeHGlobal(app); }
    }

    public bool HasProfile(string exe) => Profile(exe) != 0;

    public NvValue Read(string exe, uint settingId)
    {
        var p = Profile(exe);
        var get = p != 0 ? Fn<GetSetting>(0x73BF8338) : null;
        // A missing profile reads as Failed, not Absent, so callers check HasProfile first.
        if (get is null) return NvValue.Failed;

        var setting = Marshal.AllocHGlobal(SettingSize);
        try
        {
            Zero(setting, SettingSize);
            Marshal.WriteInt32(setting, 0, unchecked((int)SettingVer));
            var status = get(_session, p, settingId, setting);
            if (status == StatusSettingNotFound) return NvValue.Absent;
            if (status != 0) return NvValue.Failed;

            // Only an explicit profile-level DWORD may enter rollback state. Location 0 is
            // DEFINED_IN_THIS_PROFILE; anything else is global/base inheritance and reads as
            // absent. Any type other than DWORD is reported as a failure.
            if (Marshal.ReadInt32(setting, OffLocation) != 0) return NvValue.Absent;
            if (Marshal.ReadInt32(setting, OffSettingType) != 0) return NvValue.Failed;

            // The cast keeps the bit pattern, so values above int.MaxValue round-trip.
            return NvValue.Of((uint)Marshal.ReadInt32(setting, OffCurrent));
        }
        catch { return NvValue.Failed; }
        finally { Marshal.FreeHGlobal(setting); }
    }

    /// <summary>
    /// Absent and Failed both come back as null.
    /// </summary>
    public uint? Get(string exe, uint settingId) =>
        Read(exe, settingId) is { Status: NvReadStatus.Value, Value: var value } ? value : null;

    public bool Set(string exe, uint settingId, uint value)
    {
        var p = Profile(exe);
        var set = p != 0 ? Fn<SetSetting>(0x577DD202) : null;
        if (set is null) return false;
        var setting = Marshal.AllocHGlobal(SettingSize);
        try
        {
            Zero(setting, SettingSize);
            Marshal.WriteInt32(setting, 0, unchecked((int)SettingVer));
            // unchecked keeps the bit pattern for ids at or above 2^31.
            Marshal.WriteInt32(setting, OffSettingId, unchecked((int)settingId));
            Marshal.WriteInt32(setting, OffSettingType, 0);   // NVDRS_DWORD_TYPE
            Marshal.WriteInt32(setting, OffCurrent, unchecked((int)value));
            return set(_session, p, setting) == 0;   // Save is session-scoped, not per-profile
        }
        finally { Marshal.FreeHGlobal(setting); }
    }

    public bool Delete(string exe, uint settingId)
    {
        var p = Profile(exe);
        var del = p != 0 ? Fn<DeleteSetting>(0xE4A26362) : null;
        if (del is null) return false;
        var status = del(_session, p, settingId);
        // Deleting a row that is not there counts as success, so a repeated restore still
        // succeeds.
        return status == 0 || status == StatusSettingNotFound;
    }

    /// <summary>
    /// With no open session this returns false without calling the driver.
    /// </summary>
    public bool Save() => _session != 0 && Fn<SessionOp>(0xFCBC7E14)?.Invoke(_session) == 0;

    public void Close()
    {
        // Close without an open session does nothing. A failed destroy is ignored, and the handle
        // is cleared either way.
        if (_session == 0) return;
        try { Fn<SessionOp>(0xDAD9CFF8)?.Invoke(_session); } catch { }
        _session = 0;
    }

    private static void Zero(nint p, int n)
    {
        int i = 0;
        // Zeroes in 8-byte steps, then the tail byte by byte. 12320 = 1540 × 8 needs no tail,
        // while 20492 = 2561 × 8 + 4 leaves four single bytes.
        for (; i + 8 <= n; i += 8) Marshal.WriteInt64(p, i, 0);
        for (; i < n; i++) Marshal.WriteByte(p, i, 0);
    }

    // NVAPI entry points (all cdecl). Session and Profile are opaque handles.

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint QueryInterface(uint id);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int Init();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CreateSession(out nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SessionOp(nint session);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FindApp(nint session, [MarshalAs(UnmanagedType.LPArray)] ushort[] name, out nint profile, nint app);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetSetting(nint session, nint profile, uint id, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int SetSetting(nint session, nint profile, nint setting);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int DeleteSetting(nint session, nint profile, uint id);
}
