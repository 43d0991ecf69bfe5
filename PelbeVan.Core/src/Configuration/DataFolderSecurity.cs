using System.Security.AccessControl;
using System.Security.Principal;

namespace PelbeVan.Core.Configuration;

/// <summary>
/// The machine-wide data folder holds the journal an elevated restore writes back from, so only
/// SYSTEM and Administrators may change what an elevated run made; other users may read, and may
/// create files and folders inside it (as its parent grants), which their creator then owns, so a
/// standard run can open the stores. Administrators own the folder. Inherited entries are dropped.
/// An elevated run calls it; a standard run leaves the folder as it is.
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
            sec.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            foreach (var (sid, rights, inherit, propagation) in new[]
                     {
                         (WellKnownSidType.LocalSystemSid, FileSystemRights.FullControl, all, PropagationFlags.None),
                         (WellKnownSidType.BuiltinAdministratorsSid, FileSystemRights.FullControl, all, PropagationFlags.None),
                         (WellKnownSidType.BuiltinUsersSid, FileSystemRights.ReadAndExecute, all, PropagationFlags.None),
                         // Folders only: on a file these bits would be write and append.
                         (WellKnownSidType.BuiltinUsersSid, FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories,
                             InheritanceFlags.ContainerInherit, PropagationFlags.None),
                         (WellKnownSidType.CreatorOwnerSid, FileSystemRights.FullControl, all, PropagationFlags.InheritOnly),
                     })
                sec.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), rights,
                    inherit, propagation, AccessControlType.Allow));
            new DirectoryInfo(dir).SetAccessControl(sec);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
