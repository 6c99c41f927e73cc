/*
 * Replaces an installed program directory by building the new version beside it and swapping it in
 * with directory renames. ProgramExchange runs the swap. Recover clears or restores what an
 * earlier run left, then Replace fills a staging directory through the caller's callback and
 * verifies it. It then renames the live directory to a .previous backup, renames staging into
 * place, and moves the backup back if activation fails. MachinePaths holds the path, owner and ACL
 * checks, the SDDL templates, and removal helpers that act on opened handles without following
 * links. Every rename and removal in ProgramExchange goes through Retry, which writes each attempt
 * to the shared log writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Path, owner and ACL rules for machine-wide directories and files, plus Win32 helpers that open
/// entries by handle, refuse reparse points and delete through the opened handle.
/// </summary>
internal static class MachinePaths {
    /// <summary>
    /// SDDL template with owner and group Administrators and a protected DACL, so nothing is
    /// inherited from the parent. It gives full access to SYSTEM and Administrators and generic
    /// read and execute to Users, and all entries flow down to children (OICI).
    /// </summary>
    internal const string Rx = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;GRGX;;;BU)";
    /// <summary>
    /// Has the same protected full-access pair as Rx, but SYSTEM is the owner and Users get no
    /// entry. Creating a directory with this template needs SeRestorePrivilege, as
    /// CreateProtectedDirectory shows.
    /// </summary>
    internal const string Private = "O:SYG:SYD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
    /// <summary>
    /// Like Rx, except that Users get one mask on the directory itself and a different mask through
    /// an inherit-only entry (OICIIO), which applies only to children.
    /// </summary>
    internal const string Calibration = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;;0x1201bf;;;BU)(A;OICIIO;0x1301bf;;;BU)";
    const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Delete and ReadAttributes are access rights passed to CreateFile; DirectoryBit and
    /// ReparseBit test the attribute word read back through GetFileInformationByHandle.
    /// </summary>
    const int Delete = 0x00010000, ReadAttributes = 0x00000080, DirectoryBit = 0x00000010, ReparseBit = 0x00000400;
    /// <summary>
    /// Pack = 4 keeps Luid directly after Count, matching the one-entry native TOKEN_PRIVILEGES
    /// layout, whose LUID is only 4-byte aligned; default packing would pad and shift the fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct TokenPrivileges { public int Count; public long Luid; public int Attributes; }
    [StructLayout(LayoutKind.Sequential)]
    struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool MoveFileEx(string existing, string destination, int flags);
    [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool OpenProcessToken(IntPtr process, int access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError=true)]
    static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivileges privileges, int size, out TokenPrivileges old, out int bytes);
    /// <summary>
    /// A second binding of AdjustTokenPrivileges with raw pointer outputs, so Dispose can pass
    /// IntPtr.Zero where it wants no old state back.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint="AdjustTokenPrivileges", SetLastError=true)]
    static extern bool RestoreTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivileges privileges, int size, IntPtr old, IntPtr bytes);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern bool CreateDirectory(string path, ref SecurityAttributes security);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    static extern SafeFileHandle CreateFile(string path, int access, int share, IntPtr security, int disposition, int flags, IntPtr template);
    /// <summary>
    /// Mirrors the native handle-information record. Only Attributes is read, but the other fields
    /// give the native call a buffer of the right size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct FileInfo {
        public int Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh;
        public int Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfo info);
    [DllImport("kernel32.dll", SetLastError=true)] static extern bool SetFileInformationByHandle(SafeFileHandle handle, int type, ref byte value, int size);
    /// <summary>
    /// SYSTEM, built-in Administrators and TrustedInstaller are the only trusted SIDs, matched on
    /// the exact SID string.
    /// </summary>
    internal static bool Trusted(string sid) { return sid == "S-1-5-18" || sid == "S-1-5-32-544" || sid == TrustedInstaller; }
    /// <summary>
    /// Walks the ACEs in ACL order, so a deny cancels only the allows after it, for the same SID or
    /// for Everyone. Any untrusted allow that keeps a mutation bit not yet denied fails the check.
    /// Example: with systemAncestor false, a generic-all allow expands to 0x001f01ff. Since
    /// 0x001f01ff &amp; 0x000d0156 is non-zero, it throws unless earlier denies already cover all
    /// of 0x000d0156.
    /// </summary>
    internal static void CheckAcl(string path, RawSecurityDescriptor descriptor, bool systemAncestor, bool removableShortcut = false) {
        // A null DACL would give everyone full access, so it is rejected, as is a missing or
        // untrusted owner.
        if (descriptor.Owner == null || !Trusted(descriptor.Owner.Value) || descriptor.DiscretionaryAcl == null)
            throw new IOException(path + ": owner or DACL is not trusted.");
        // systemAncestor is set for the volume root and the common application data folder (from
        // VerifyDirectory). There the smaller mask 0x000d0040 applies, so fewer allowed rights
        // count as mutation than under 0x000d0156.
        uint mutation = (uint)(systemAncestor ? 0x000d0040 : 0x000d0156);
        // For a removable shortcut, the bits in 0x00010040 stop counting; these include the Delete
        // right defined above.
        if (removableShortcut) mutation &= ~0x00010040u;
        // Holds, for each SID, the union of the deny masks seen so far in ACL order.
        var denied = new Dictionary<SecurityIdentifier, uint>();
        var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        foreach (GenericAce generic in descriptor.DiscretionaryAcl) {
            if ((generic.AceFlags & AceFlags.InheritOnly) != 0) continue; // It does not protect this exact file.
            var ace = generic as QualifiedAce;
            // Entries that are not qualified cannot be judged, so they fail the check instead of
            // being skipped.
            if (ace == null) throw new IOException(path + ": unsupported DACL entry.");
            if (Trusted(ace.SecurityIdentifier.Value)) continue;
            uint mask = ExpandGenerics(ace.AccessMask);
            uint prior; denied.TryGetValue(ace.SecurityIdentifier, out prior);
            // A deny for Everyone also cancels later allows for every other SID.
            uint shared; denied.TryGetValue(everyone, out shared);
            // Only plain, non-callback deny entries are added; conditional and object denies
            // cancel nothing here.
            if (ace.AceQualifier == AceQualifier.AccessDenied && ace is CommonAce && !ace.IsCallback)
                denied[ace.SecurityIdentifier] = prior | mask;
            if (ace.AceQualifier == AceQualifier.AccessAllowed && (mask & mutation & ~(prior | shared)) != 0)
                throw new IOException(path + ": untrusted principal can modify, delete or replace files (" +
                    ace.SecurityIdentifier.Value + ").");
        }
    }
    /// <summary>
    /// Accepts only an absolute drive-letter path already in canonical form, and returns its volume
    /// root such as C:\. Paths that GetFullPath would change, e.g. C:\A\..\B, fail. A trailing
    /// backslash alone passes, and drive-relative C:A fails the third-character test.
    /// </summary>
    internal static string LocalPath(string path) {
        if (string.IsNullOrEmpty(path) || path.Length < 3 || path[1] != ':' || path[2] != '\\' ||
            !string.Equals(path.TrimEnd('\\'), Path.GetFullPath(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
            throw new IOException(path + ": expected a canonical local path.");
        var drive = new DriveInfo(Path.GetPathRoot(path));
        if (drive.DriveType != DriveType.Fixed || !string.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase))
            throw new IOException(path + ": expected a fixed NTFS volume.");
        return drive.RootDirectory.FullName;
    }
    /// <summary>
    /// Reports whether any file or directory is at the path. Errors other than not-found, such as
    /// access denied, propagate.
    /// </summary>
    internal static bool Exists(string path) {
        try { File.GetAttributes(path); return true; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }
    /// <summary>
    /// Walks from the volume root down each component. The root is always checked with
    /// systemAncestor true. Example: C:\ProgramData\A\B gives ProgramData (systemAncestor true only
    /// if it is the common application data folder), A with the stricter mask, and B against the
    /// template when one is given. With allowMissing, the first missing component ends the walk
    /// quietly; without it, File.GetAttributes throws.
    /// </summary>
    internal static void VerifyDirectory(string path, string template, bool allowMissing) {
        string root = LocalPath(path), current = root;
        string relative = path.Substring(root.Length);
        string[] parts = relative.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        VerifyOne(root, null, true);
        for (int i = 0; i < parts.Length; i++) {
            current = Path.Combine(current, parts[i]);
            if (!Exists(current) && allowMissing) return;
            VerifyOne(current, i == parts.Length - 1 ? template : null,
                string.Equals(current, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase));
        }
    }
    /// <summary>
    /// Refuses non-directories and reparse points. The group is read too, because CheckTemplate
    /// compares it.
    /// </summary>
    internal static void VerifyOne(string path, string template, bool systemAncestor) {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
            throw new IOException(path + ": not a regular directory.");
        byte[] bytes = Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group).GetSecurityDescriptorBinaryForm();
        var descriptor = new RawSecurityDescriptor(bytes, 0);
        if (template != null) CheckTemplate(path, descriptor, new RawSecurityDescriptor(template));
        else CheckAcl(path, descriptor, systemAncestor);
    }
    /// <summary>
    /// Requires the same owner, group and protected flag, and the same ACEs in the same order,
    /// compared by type, flags, SID and expanded mask. So an on-disk ACE with explicit rights still
    /// matches a template entry written with GRGX. Extra or reordered entries fail.
    /// </summary>
    static void CheckTemplate(string path, RawSecurityDescriptor actual, RawSecurityDescriptor expected) {
        if (!expected.Owner.Equals(actual.Owner) || !expected.Group.Equals(actual.Group) ||
            (actual.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 ||
            actual.DiscretionaryAcl == null || actual.DiscretionaryAcl.Count != expected.DiscretionaryAcl.Count)
            throw new IOException(path + ": unexpected owner, group or protection policy.");
        for (int i = 0; i < expected.DiscretionaryAcl.Count; i++) {
            var got = actual.DiscretionaryAcl[i] as CommonAce;
            var want = (CommonAce)expected.DiscretionaryAcl[i];
            if (got == null || got.AceType != want.AceType || got.AceFlags != want.AceFlags ||
                !got.SecurityIdentifier.Equals(want.SecurityIdentifier) ||
                ExpandGenerics(got.AccessMask) != ExpandGenerics(want.AccessMask))
                throw new IOException(path + ": unexpected DACL.");
        }
    }
    /// <summary>
    /// Adds the specific file rights for each generic bit that is set (read, write, execute, all),
    /// then clears the top four bits so masks compare by value. Example: 0x80000000 becomes
    /// 0x00120089.
    /// </summary>
    static uint ExpandGenerics(int mask) {
        uint value = (uint)mask;
        if ((value & 0x80000000) != 0) value |= 0x00120089;
        if ((value & 0x40000000) != 0) value |= 0x00120116;
        if ((value & 0x20000000) != 0) value |= 0x001200a0;
        if ((value & 0x10000000) != 0) value |= 0x001f01ff;
        return value & 0x0fffffff;
    }
    /// <summary>
    /// If the directory is missing, the parent chain must pass CheckAcl first. Creation then fails
    /// if something appeared at the path in between, and the new directory is verified again
    /// against the template.
    /// </summary>
    internal static void EnsureDirectory(string path, string template) {
        if (Exists(path)) VerifyDirectory(path, template, false);
        else {
            VerifyDirectory(Path.GetDirectoryName(path), null, false);
            CreateProtectedDirectory(path, template);
            VerifyDirectory(path, template, false);
        }
    }
    /// <summary>
    /// The binary descriptor is pinned so that the SECURITY_ATTRIBUTES pointer stays valid during
    /// the native call; the pin is freed on every path.
    /// </summary>
    internal static void CreateProtectedDirectory(string path, string template) {
        var descriptor = new RawSecurityDescriptor(template);
        byte[] bytes = new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(bytes, 0);
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try {
            var attributes = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = pin.AddrOfPinnedObject() };
            // Private makes SYSTEM the owner, which needs SeRestorePrivilege enabled while the
            // directory is created.
            if (template == Private) {
                using (new RestorePrivilege()) CreateExclusive(path, ref attributes);
            } else CreateExclusive(path, ref attributes);
        }
        finally { pin.Free(); }
    }
    /// <summary>
    /// CreateDirectory fails if the path already exists, so an existing directory is never taken
    /// over with a different ACL.
    /// </summary>
    static void CreateExclusive(string path, ref SecurityAttributes security) {
        if (!CreateDirectory(path, ref security)) throw NativeError(path, "exclusive directory creation");
    }
    /// <summary>
    /// Files must not be directories or reparse points, and must pass CheckAcl with the stricter
    /// mask.
    /// </summary>
    internal static void VerifyFile(string path, bool removableShortcut = false) {
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException(path + ": not a regular file.");
        byte[] bytes = File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner).GetSecurityDescriptorBinaryForm();
        var descriptor = new RawSecurityDescriptor(bytes, 0);
        CheckAcl(path, descriptor, false, removableShortcut);
    }
    /// <summary>
    /// Changes only the owner section; reparse points are refused before any change.
    /// </summary>
    internal static void SetAdministratorOwner(string path) {
        var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        FileAttributes attributes = File.GetAttributes(path);
        if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException(path + ": unexpected reparse point.");
        if ((attributes & FileAttributes.Directory) != 0) {
            DirectorySecurity security = Directory.GetAccessControl(path, AccessControlSections.Owner);
            security.SetOwner(sid);
            Directory.SetAccessControl(path, security);
        } else {
            FileSecurity security = File.GetAccessControl(path, AccessControlSections.Owner);
            security.SetOwner(sid);
            File.SetAccessControl(path, security);
        }
    }
    /// <summary>
    /// Each entry's owner is set before its children are listed. Because SetAdministratorOwner
    /// throws on a reparse point, the recursion stops at links rather than descending into them.
    /// </summary>
    internal static void SetAdministratorTreeOwner(string root) {
        SetAdministratorOwner(root);
        if ((File.GetAttributes(root) & FileAttributes.Directory) != 0)
            foreach (string child in Directory.GetFileSystemEntries(root))
                SetAdministratorTreeOwner(child);
    }
    internal static void RemoveTree(string path) {
        using (HoldParents(path)) RemoveEntry(path, true);
    }
    /// <summary>
    /// Returns false if the file was already absent; a directory at the path throws.
    /// </summary>
    internal static bool RemoveFile(string path) {
        using (HoldParents(path)) return RemoveEntry(path, false);
    }
    /// <summary>
    /// Renames the launcher aside, then queues the new name for deletion at reboot (MoveFileEx with
    /// no destination and flag 4). If queuing fails, the rename is undone and the queuing error is
    /// thrown.
    /// </summary>
    internal static void RetireLauncher(string path, string retired) {
        if (!Exists(path)) return;
        VerifyFile(path);
        File.Move(path, retired);
        if (!MoveFileEx(retired, null, 4)) {
            var error = NativeError(retired, "queue removal");
            File.Move(retired, path); throw error;
        }
    }
    /// <summary>
    /// Opening goes through Open, so links and junctions are refused. The returned FileStream owns
    /// the handle, which is disposed here only on failure.
    /// </summary>
    internal static FileStream OpenRegularRead(string path) {
        SafeFileHandle handle = Open(path, false, false, false);
        try {
            if ((Attributes(handle, path) & DirectoryBit) != 0) throw new IOException(path + ": expected a file.");
            return new FileStream(handle, FileAccess.Read);
        } catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Disposes in reverse order, deepest directory first.
    /// </summary>
    internal sealed class ParentHandles : IDisposable {
        internal readonly List<SafeFileHandle> Items = new List<SafeFileHandle>();
        public void Dispose() { for (int i = Items.Count - 1; i >= 0; i--) Items[i].Dispose(); }
    }
    /// <summary>
    /// Opens every ancestor below the volume root with share mode read only. While these handles
    /// are held, others cannot get write or delete access, so the directories cannot be renamed.
    /// Each ancestor must be a real directory, not a link. The first missing ancestor ends the
    /// walk, and a path directly under the root holds nothing. On error, handles already opened are
    /// closed.
    /// </summary>
    internal static ParentHandles HoldParents(string path) {
        var result = new ParentHandles();
        try {
            string root = LocalPath(path), current = root;
            string parent = Path.GetDirectoryName(path);
            if (parent == null) throw new IOException(path + ": invalid parent.");
            if (parent.Length <= root.Length) return result;
            string[] parts = parent.Substring(root.Length).Split('\\');
            for (int i = 0; i < parts.Length; i++) {
                current = Path.Combine(current, parts[i]);
                SafeFileHandle handle = Open(current, false, true, true);
                if (handle == null) break;
                result.Items.Add(handle);
            }
            return result;
        } catch { result.Dispose(); throw; }
    }
    /// <summary>
    /// Opens the entry with Delete access without following reparse points, then sets the delete
    /// disposition (information class 4), so the entry vanishes when the using block closes the
    /// handle. Directory contents go first, depth first, because a non-empty directory cannot take
    /// that mark. Returns false if the entry is already missing.
    /// </summary>
    static bool RemoveEntry(string path, bool allowDirectory) {
        using (SafeFileHandle handle = Open(path, true, false, true)) {
            if (handle == null) return false;
            bool directory = (Attributes(handle, path) & DirectoryBit) != 0;
            if (directory) {
                if (!allowDirectory) throw new IOException(path + ": expected a regular file.");
                foreach (string child in Directory.GetFileSystemEntries(path)) RemoveEntry(child, true);
            }
            byte value = 1;
            if (!SetFileInformationByHandle(handle, 4, ref value, 1)) throw NativeError(path, "delete");
            return true;
        }
    }
    /// <summary>
    /// Disposition 3 opens only an existing entry. Flags 0x02200000 combine backup semantics, which
    /// is needed to open directories, with open-reparse-point, so a link is opened itself and then
    /// refused by the ReparseBit test.
    /// </summary>
    static SafeFileHandle Open(string path, bool delete, bool directory, bool missingOkay) {
        var handle = CreateFile(path, 1 | ReadAttributes | (delete ? Delete : 0), 1, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
        if (handle.IsInvalid) {
            int error = Marshal.GetLastWin32Error(); handle.Dispose();
            // Errors 2 and 3 (file or path not found) become null, and only when the caller allows
            // it.
            if (missingOkay && (error == 2 || error == 3)) return null;
            var nativeError = new System.ComponentModel.Win32Exception(error);
            // The Win32Exception is kept as the inner exception, so ProgramExchange.Win32Code can
            // recover the native code for its retry decision.
            throw new IOException(path + ": " + nativeError.Message, nativeError);
        }
        try {
            int attributes = Attributes(handle, path);
            if ((attributes & ReparseBit) != 0 || (directory && (attributes & DirectoryBit) == 0))
                throw new IOException(path + ": link, junction or unexpected entry type.");
            return handle;
        } catch { handle.Dispose(); throw; }
    }
    static int Attributes(SafeFileHandle handle, string path) {
        FileInfo info;
        if (!GetFileInformationByHandle(handle, out info)) throw NativeError(path, "file attributes");
        return info.Attributes;
    }
    /// <summary>
    /// Reads the last Win32 error, so it must be called right after the failing native call.
    /// </summary>
    static IOException NativeError(string path, string action) {
        var error = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return new IOException(path + ": " + action + ": " + error.Message, error);
    }
    /// <summary>
    /// Enables SeRestorePrivilege on the process token for the life of the object, and Dispose puts
    /// back the earlier state; use it in a using block.
    /// </summary>
    sealed class RestorePrivilege : IDisposable {
        readonly SafeAccessTokenHandle token;
        TokenPrivileges previous;
        internal RestorePrivilege() {
            // 0x28 asks for query and adjust-privileges access on the token.
            if (!OpenProcessToken(GetCurrentProcess(), 0x28, out token)) throw NativeError("SeRestorePrivilege", "open process token");
            try {
                long luid;
                if (!LookupPrivilegeValue(null, "SeRestorePrivilege", out luid)) throw NativeError("SeRestorePrivilege", "look up privilege");
                var requested = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 0x2 };
                int bytes;
                // AdjustTokenPrivileges can succeed without granting the privilege, in which case
                // it sets a non-zero last error, so that also counts as failure.
                if (!AdjustTokenPrivileges(token, false, ref requested, Marshal.SizeOf(typeof(TokenPrivileges)), out previous, out bytes) ||
                    Marshal.GetLastWin32Error() != 0) throw NativeError("SeRestorePrivilege", "enable privilege to assign SYSTEM ownership");
            } catch { token.Dispose(); throw; }
        }
        /// <summary>
        /// Re-applies the saved earlier attributes. A zero length is fine because no old state is
        /// requested.
        /// </summary>
        public void Dispose() {
            try { RestoreTokenPrivileges(token, false, ref previous, 0, IntPtr.Zero, IntPtr.Zero); }
            finally { token.Dispose(); }
        }
    }
}

/// <summary>
/// Raised by Replace when both the program and its .previous backup exist; nothing has been moved
/// by then.
/// </summary>
internal sealed class ProgramExchangeBlocked : IOException {
    internal ProgramExchangeBlocked(string path) : base(path + ": the backup name is unavailable. The installed program was left in place.") { }
}

/// <summary>
/// Uses sibling names: program.staging, or program.staging-work when staging cannot be cleared, and
/// program.previous for the backup. move, remove and pause default to Directory.Move,
/// MachinePaths.RemoveTree and Thread.Sleep. verify has no default.
/// </summary>
internal sealed class ProgramExchange {
    const int Attempts = 10;
    readonly string program, staging, previous, work;
    readonly TextWriter log;
    readonly Action<string> verify, remove;
    readonly Action<string, string> move;
    readonly Action<int> pause;
    internal ProgramExchange(string program, TextWriter log, Action<string> verify, Action<string, string> move = null, Action<string> remove = null, Action<int> pause = null) {
        this.program = program; staging = program + ".staging"; previous = program + ".previous";
        work = staging + "-work"; this.log = log; this.verify = verify;
        this.move = move ?? new Action<string, string>(Directory.Move); this.remove = remove ?? new Action<string>(MachinePaths.RemoveTree);
        this.pause = pause ?? new Action<int>(Thread.Sleep);
    }
    internal static bool HasResidue(string program) {
        if (MachinePaths.Exists(program + ".staging") || MachinePaths.Exists(program + ".staging-work") ||
            MachinePaths.Exists(program + ".previous")) return true;
        return NumberedResidue(program).Any();
    }
    /// <summary>
    /// Returns siblings named program.previous- followed by exactly 18 digits; the wildcard matches
    /// more, so prefix, length and digits are checked again. A missing parent gives an empty
    /// result.
    /// </summary>
    static string[] NumberedResidue(string program) {
        string prefix = program + ".previous-", parent = Path.GetDirectoryName(program);
        if (!MachinePaths.Exists(parent)) return new string[0];
        return Directory.GetFileSystemEntries(parent, Path.GetFileName(prefix) + "*")
            .Where(path => path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && path.Length == prefix.Length + 18 && path.Substring(prefix.Length).All(c => c >= '0' && c <= '9')).ToArray();
    }
    /// <summary>
    /// When registered and the program is missing, a .previous that passes verification is renamed
    /// back into place. Otherwise .previous is verified and removed. Numbered backups, work and
    /// staging are then verified and removed. The result tells Replace whether staging is free.
    /// </summary>
    internal bool Recover(bool registered = true) {
        Verify(program);
        if (registered && !MachinePaths.Exists(program)) {
            if (CanRestorePrevious())
                Retry("restore interrupted activation", previous, program, () => move(previous, program));
        } else Cleanup("clear previous version", previous, true);
        foreach (string path in NumberedResidue(program)) Cleanup("clear old test backup", path, true);
        Cleanup("clear work staging", work, true);
        return Cleanup("clear interrupted staging", staging, true);
    }
    /// <summary>
    /// A backup that fails verification is logged and left in place, not restored.
    /// </summary>
    bool CanRestorePrevious() {
        try {
            if (!MachinePaths.Exists(previous)) return false;
            Verify(previous);
            return true;
        } catch (Exception e) {
            Warn("skip invalid backup", previous, e);
            return false;
        }
    }
    /// <summary>
    /// The backup rename must succeed before activation, and the backup is removed only after
    /// activation succeeds, so a complete version stays at program or .previous throughout. Stage
    /// is cleared on every exit, but the last line runs only on success.
    /// </summary>
    internal void Replace(Action<string> prepare, bool registered = true) {
        string stage = Recover(registered) ? staging : work;
        if (MachinePaths.Exists(stage)) throw new IOException(stage + ": no safe staging directory is available.");
        bool hasPrevious = false;
        try {
            // A .previous that Recover could not remove stops the exchange before prepare runs,
            // because the backup rename needs that name.
            if (MachinePaths.Exists(program) && MachinePaths.Exists(previous)) {
                var conflict = new ProgramExchangeBlocked(previous);
                WriteFailure("exchange blocked", previous, program, 1, conflict);
                throw conflict;
            }
            // prepare fills the empty stage path. Its failure is logged and rethrown, and the
            // finally clears whatever it left behind.
            try { prepare(stage); } catch (Exception e) { WriteFailure("prepare", null, stage, 1, e); throw; }
            Verify(stage);
            if (MachinePaths.Exists(program)) { Retry("save previous version", program, previous, () => move(program, previous)); hasPrevious = true; }
            try { Retry("activate", stage, program, () => move(stage, program)); }
            catch (Exception e) {
                // If restoring the backup also fails, both errors are combined and the message
                // points to the backup left at .previous.
                if (hasPrevious) {
                    try { Retry("restore previous version", previous, program, () => move(previous, program)); }
                    catch (Exception restore) { throw new AggregateException("Activation and restoration failed for " + program + ". Restore the preserved backup at " + previous, e, restore); }
                }
                throw;
            }
        } finally { Cleanup("clear staging", stage, false); }
        // A failure here only warns, since the new version is already active.
        if (hasPrevious) Cleanup("remove activated version backup", previous);
    }
    /// <summary>
    /// An absent launcher counts as done, because RemoveFile then returns false without throwing.
    /// </summary>
    internal void RemoveLegacyLauncher(string path) {
        Retry("remove legacy launcher", path, null, () => { MachinePaths.RemoveFile(path); });
    }
    void Verify(string path) { try { verify(path); } catch (Exception e) { WriteFailure("verify directory", path, null, 1, e); throw; } }
    /// <summary>
    /// Never throws: it returns true when the path is absent or removed, and false with a warning
    /// when validation or removal fails.
    /// </summary>
    bool Cleanup(string operation, string path, bool validate = false) {
        try {
            if (!MachinePaths.Exists(path)) return true;
            if (validate) Verify(path);
            Retry(operation, path, null, () => remove(path)); return true;
        } catch (Exception e) { Warn(operation, path, e); return false; }
    }
    void Warn(string operation, string path, Exception error) {
        string message = "Warning: " + operation + " left " + path + ": " + error.Message;
        Write(message); Console.WriteLine(message);
    }
    /// <summary>
    /// Retries only Win32 errors 5, 32 and 33 (access denied, sharing and lock violations) and
    /// rethrows any other error at once. Waits double from 100 ms, capped at 1500: 100, 200, 400,
    /// 800, then 1500 five times, 9 s in all, before the tenth failure is rethrown.
    /// </summary>
    void Retry(string operation, string source, string target, Action perform) {
        int wait = 100;
        for (int attempt = 1; ; attempt++) {
            try { perform(); }
            catch (Exception e) {
                WriteFailure(operation, source, target, attempt, e);
                int code = Win32Code(e);
                if (attempt == Attempts || !(code == 5 || code == 32 || code == 33)) throw;
                pause(wait); wait = Math.Min(wait * 2, 1500);
                continue;
            }
            Write(string.Format("{0} ok attempt={1}/{2} source=\"{3}\" target=\"{4}\"", operation, attempt, Attempts, source, target ?? "-"));
            return;
        }
    }
    /// <summary>
    /// Takes the code from a Win32Exception, directly or as the inner exception that MachinePaths
    /// wraps, or else from an HRESULT in the Win32 facility. Example: HResult 0x80070020 gives 0x20
    /// = 32. Any other error gives 0, which Retry never retries.
    /// </summary>
    static int Win32Code(Exception error) {
        var cause = error as System.ComponentModel.Win32Exception ?? error.InnerException as System.ComponentModel.Win32Exception;
        if (cause != null) return cause.NativeErrorCode;
        return ((uint)error.HResult >> 16) == 0x8007 ? error.HResult & 0xffff : 0;
    }
    void WriteFailure(string operation, string source, string target, int attempt, Exception error) {
        Write(string.Format("{0} attempt={1}/{2} source=\"{3}\" target=\"{4}\" HRESULT=0x{5:X8} Win32={6}: {7}",
            operation, attempt, Attempts, source ?? "-", target ?? "-", error.HResult, Win32Code(error), error.Message));
    }
    /// <summary>
    /// Each line starts with a UTC round-trip timestamp. An IOException while logging sends the
    /// message to standard error instead of aborting the exchange.
    /// </summary>
    void Write(string message) {
        try { log.WriteLine(DateTime.UtcNow.ToString("o") + " " + message); }
        catch (IOException e) { Console.Error.WriteLine("Setup log: " + e.Message + "; " + message); }
    }
}
