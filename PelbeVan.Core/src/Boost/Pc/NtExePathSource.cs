using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PelbeVan.Core.Boost.Pc;

/// <summary>
///     Caminho do executável de um processo SEM <c>OpenProcess</c>.
///     <b>1)</b> <c>NtQuerySystemInformation(SystemProcessIdInformation)</c> devolve o caminho NT
///     (<c>\Device\HarddiskVolumeN\…</c>).
///     <b>2)</b> <c>QueryDosDeviceW</c> mapeia o volume para a letra de drive.
///     Sem letra conhecida para o volume, o caminho não é devolvido; o resultado ainda passa por <see cref="ExePath.IsValid" />.
/// </summary>
public sealed class NtExePathSource : IExePathSource
{
    // SystemProcessIdInformation = 88 — o kernel devolve o caminho em device form sem abrir nada.
    private const int SystemProcessIdInformation = 88;
    /// <summary>
    /// 32 KiB fits the ushort MaximumLength (limit 65 535) and holds 16 384 UTF-16 chars.
    /// </summary>
    private const int BufferBytes = 32_768;

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int infoClass, ref ProcessIdInfo info, int length, out int returned);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint QueryDosDeviceW(string device, [Out] char[] target, int max);

    public string? PathOf(IReadOnlyList<int> pids, string exeName)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Built once per call and shared by every pid below.
        IReadOnlyList<(string Drive, string Device)> map = DriveMap();
        foreach (int pid in pids)
        {
            if (pid <= 4) continue; // Idle(0)/System(4): sem imagem útil.
            string? nt = NtImageName(pid);
            if (nt is null) continue;
            string? path = ToWin32Path(nt, map);
            // The first pid whose path resolves and validates wins, so the order of pids decides
            // the result.
            if (path is not null && ExePath.IsValid(path, exeName)) return path;
        }
        return null;
    }

    // Caminho da imagem em device form, sem abrir o processo.
    private static string? NtImageName(int pid)
    {
        // Allocated before the try, so a failed allocation throws to the caller instead of
        // returning null.
        nint buf = Marshal.AllocHGlobal(BufferBytes);
        try
        {
            ProcessIdInfo q = new()
            {
                ProcessId = (nint)pid,
                ImageName = new UnicodeString { Length = 0, MaximumLength = (ushort)BufferBytes, Buffer = buf }
            };
            // Any nonzero NTSTATUS means no name. The length passed is the struct's size; the
            // kernel writes the text into buf.
            if (NtQuerySystemInformation(SystemProcessIdInformation, ref q, Marshal.SizeOf<ProcessIdInfo>(), out _) != 0) return null;
            int chars = q.ImageName.Length / 2; // Length em bytes → chars.
            // Length 0 means no image. 16 384 or more chars would fill or overrun the 32 768-byte
            // buffer.
            return chars > 0 && chars < 16_384 ? Marshal.PtrToStringUni(buf, chars) : null;
        }
        catch { return null; }
        finally { Marshal.FreeHGlobal(buf); }
    }

    // Mapa letra→device do kernel.
    private static IReadOnlyList<(string Drive, string Device)> DriveMap()
    {
        List<(string, string)> map = [];
        try
        {
            foreach (string root in Environment.GetLogicalDrives()) // "C:\"
            {
                string drive = root.TrimEnd('\\');
                // Only roots of the form "X:" are queried.
                if (drive.Length != 2 || drive[1] != ':') continue;
                char[] device = new char[1024];
                if (QueryDosDeviceW(drive, device, device.Length) == 0) continue;
                // QueryDosDeviceW may return several null-separated targets; only the first is
                // kept.
                int len = Array.IndexOf(device, '\0');
                string target = new(device, 0, len >= 0 ? len : device.Length);
                if (target.Length > 0) map.Add((drive, target));
            }
        }
        catch { /* mapa vazio ⇒ nenhum caminho resolve. */ }
        return map;
    }

    public static string? ToWin32Path(string ntPath, IEnumerable<(string Drive, string Device)> map)
    {
        // The first matching drive wins. E.g. "\Device\HarddiskVolume3\Games\a.exe" with ("C:",
        // "\Device\HarddiskVolume3") gives "C:\Games\a.exe".
        foreach ((string drive, string device) in map)
        {
            // trailing "\" evita casar um volume irmão (\Device\HarddiskVolume1 vs …10).
            if (ntPath.Length > device.Length + 1 && ntPath.StartsWith(device + '\\', StringComparison.OrdinalIgnoreCase))
                return drive + ntPath[device.Length..];
        }
        return null; // volume sem letra ⇒ null.
    }

    private struct ProcessIdInfo { public nint ProcessId; public UnicodeString ImageName; }
    private struct UnicodeString { public ushort Length; public ushort MaximumLength; public nint Buffer; }
}
