using System.Security.AccessControl;
using System.Security.Principal;

namespace Latch.Windows;

/// <summary>
/// The service's data directory (configuration, lock store, history, logs), readable and
/// writable by SYSTEM and Administrators only. A user who could write here could edit another
/// user's pending locks or the configuration that decides what is locked.
/// </summary>
public static class SecureDataDirectory
{
    /// <summary>
    /// Creates <paramref name="path"/> if needed and, where the file system has ACLs, replaces its
    /// access list with SYSTEM and Administrators, inherited by everything created inside it.
    /// Call before the first file is written there.
    /// </summary>
    public static void Ensure(string path)
    {
        var directory = Directory.CreateDirectory(path);
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var security = new DirectorySecurity();
        // Protected: nothing is inherited from the parent, so a broad grant there does not reach in.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
        {
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null),
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        directory.SetAccessControl(security);
    }
}
