using System.Security.AccessControl;
using System.Security.Principal;

namespace PelbeVan.Core.Configuration;

/// <summary>
/// The machine-wide data folder holds the journal an elevated restore writes back from, so only
/// SYSTEM and Administrators may change it; other users may read. Inherited entries are dropped.
/// </summary>
public static class DataFolderSecurity
{
    /// <summary>False when the rules could not be set (not Windows, not allowed, IO error).</summary>
    public static bool Harden(string dir)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            const InheritanceFlags all = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            var sec = new DirectorySecurity();
            sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var (sid, rights) in new[]
                     {
                         (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl),
                         (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl),
                         (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute),
                     })
                sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
                    all, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(dir).SetAccessControl(sec);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
