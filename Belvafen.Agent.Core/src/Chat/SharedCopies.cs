using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Belvafen.Agent.Core.Chat;

/// <summary>
/// The shared-copy area: a file put here can be read by the other members of
/// a conversation.
///
/// Layout:
///   %ProgramData%\Belvafen\shared\            the area - Administrators+SYSTEM
///                                          full, Authenticated Users create-only
///   %ProgramData%\Belvafen\shared\&lt;cid&gt;\       the CONVERSATION - its holder
///                                          full, everyone else denied
///   %ProgramData%\Belvafen\shared\&lt;cid&gt;\&lt;id&gt;   the ITEM or batch
///
/// Each copy lives in a folder owned by its holder, so taking it back or
/// leaving it behind is never something another member can do.
/// </summary>
public static class SharedCopies
{
    /// <summary>SDDL held on disk and on-wire.</summary>
    public const string RootSddl =
        "D:P" +
        "AI(A;OICI;FA;;;SY)" +      // SYSTEM
        "(A;OICI;FA;;;BA)" +        // Administrators
        "(A;;0x1000A4;;;AU)" +      // Authenticated Users: traverse and create folders ONLY
        // CREATOR OWNER: full control, inherited by what a member creates
        "(A;OICIIO;FA;;;CO)";

    /// <summary>
    /// Root of the moved-copy area, under %ProgramData%.
    /// </summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Belvafen", "shared");

    /// <summary>SDDL one member gets on THEIR OWN folder: SYSTEM
    /// and Administrators keep full (IT reclaims), the owner is granted outright.
    /// No "can create" rule - nobody else can put anything in it.
    /// </summary>
    public static string FolderSddl(string userSid) =>
        "D:P" + "AI(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;FA;;;" + userSid + ")";

    /// <summary>
    /// Does <paramref name="path"/> need a copy in the shared area before others
    /// can read it? True for network paths (UNC shares, network drives) and for
    /// removable and optical drives; false for local fixed paths and for paths
    /// whose drive cannot be determined.
    /// </summary>
    public static bool NeedsCopy(string path, Func<string, DriveType?>? driveType = null)
    {
        // Blank or whitespace-only input is treated as local, so it never triggers a copy.
        if (string.IsNullOrWhiteSpace(path))
            return false;

        // UNC (\\server\share): network path. \\?\ and \\.\ are DEVICE paths,
        // not network ones.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)
            && !path.StartsWith(@"\\?\", StringComparison.Ordinal)
            && !path.StartsWith(@"\\.\", StringComparison.Ordinal))
            return true;

        // Tests can pass their own probe. Without one, the live drive is queried, and an unknown
        // type (null) counts as no copy needed.
        var probe = driveType ?? DriveTypeOf;
        string? root;
        // Paths with invalid characters throw here. They are answered "no copy" rather than
        // failing the caller.
        try { root = Path.GetPathRoot(path); }
        catch (ArgumentException) { return false; }

        // A relative path has an empty root and so never needs a copy. A root such as "E:\" is
        // probed, and only Removable, Network and CDRom answer true.
        return root is { Length: > 0 }
            && probe(root) is { } type
            && (type == DriveType.Removable
                || type is DriveType.Network or DriveType.CDRom);
    }

    private static DriveType? DriveTypeOf(string root)
    {
        // Constructing DriveInfo or reading DriveType can throw for a root that is invalid, gone
        // or unreadable.
        try { return new DriveInfo(root).DriveType; }
        // gone, or not readable - the drive type stays unknown
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    /// <summary>
    /// Idempotent. Safe to call before the root exists: creates the area with
    /// <see cref="RootSddl"/>, or re-applies it to an existing one. Failures are
    /// swallowed.
    /// </summary>
    public static void EnsureRoot(string? root = null)
    {
        // A null argument falls back to the real ProgramData area. Tests can point this at a
        // scratch folder.
        root ??= Root;
        try
        {
            var security = new DirectorySecurity();
            // The descriptor is parsed before anything touches disk, so a bad SDDL creates
            // nothing.
            security.SetSecurityDescriptorSddlForm(RootSddl);
            var dir = new DirectoryInfo(root);
            if (!dir.Exists)
            {
                // The parent is created with default inheritance. Only the leaf folder gets
                // RootSddl at creation, so it is never briefly open.
                Directory.CreateDirectory(Path.GetDirectoryName(root)!);
                dir.Create(security);
            }
            else
            {
                // An existing area has RootSddl re-applied, which replaces any DACL changed since.
                dir.SetAccessControl(security);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or PlatformNotSupportedException)
        {
        }
    }

    /// <summary>
    /// Create the own-folder for a conversation, locked with
    /// <see cref="FolderSddl"/> for the owner's SID. Returns null when it
    /// failed: a folder without its lock is not safe enough to use.
    /// </summary>
    public static string? MakeFolder(string root, string id, string userSid)
    {
        try
        {
            var folder = Path.Combine(root, id);
            // The root is created here without RootSddl if it is missing, so EnsureRoot should
            // already have run.
            Directory.CreateDirectory(root);
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(FolderSddl(userSid));
            // The folder is created with its lock in one step. If it already exists, it is only
            // used when the owner's SID (or Administrators) owns it.
            var dir = new DirectoryInfo(folder);
            dir.Create(security);
            var owner = dir.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));
            if (!new SecurityIdentifier(userSid).Equals(owner)
                && !new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Equals(owner))
                return null;
            return folder;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or PlatformNotSupportedException)
        {
            // The caller must treat null as "do not copy". An unlocked folder is never returned.
            return null;
        }
    }

    /// <summary>
    /// Remove exactly the folder this item moved into - never a recursive wipe
    /// of the root. The folder must sit straight under some <paramref name="roots"/>
    /// entry.
    /// </summary>
    public static bool DeleteCopy(string? path, IEnumerable<string> roots)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            // GetFullPath collapses ".." segments before the parent check, so "root\a\..\..\x"
            // cannot pass as a child.
            var file = Path.GetFullPath(path);
            var parent = Path.GetDirectoryName(file);
            var folder = parent is null ? null : Path.GetDirectoryName(parent);
            // Only a file exactly two levels under a root is accepted. For example,
            // "root\42\f.txt" deletes "root\42". Comparison is case-insensitive and ignores
            // trailing backslashes.
            if (folder is null || !roots.Any(r =>
                    string.Equals(Path.GetFullPath(r).TrimEnd('\\'), folder!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                return false;   // not under the root: never touch the holder's own file

            // The whole item folder goes, with everything in it. A folder that is already missing
            // still counts as success.
            if (Directory.Exists(parent))
                Directory.Delete(parent, recursive: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
