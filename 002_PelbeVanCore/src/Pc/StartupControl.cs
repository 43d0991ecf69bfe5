namespace PelbeVan.Core.Pc;

/// <summary>
/// Turns startup programs on and off the way Task Manager does: through the StartupApproved
/// values, never by deleting the Run entry. The rules below are what undo checks a journaled
/// startup change against.
/// </summary>
public sealed partial class StartupControl
{
    /// <summary>The StartupApproved keys (HKCU for the user's entries, HKLM for the machine's).</summary>
    public static readonly IReadOnlyCollection<string> ApprovedPaths =
    [
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32",
        @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder",
    ];

    /// <summary>A Run value or shortcut name: 1-260 characters, no control characters, no path separators.</summary>
    public static bool IsValidName(string? name) =>
        name is { Length: > 0 and <= 260 } && !name.Any(c => char.IsControl(c) || c is '\\' or '/');

    /// <summary>The 12-byte state Windows writes: a flag (02/06 on, 03/07 off), three zero bytes, a FILETIME.</summary>
    public static bool IsApprovedFormat(byte[]? data) =>
        data is { Length: 12 } && data[0] is 0x02 or 0x03 or 0x06 or 0x07 && data[1] == 0 && data[2] == 0 && data[3] == 0;
}
