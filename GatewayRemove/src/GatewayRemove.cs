/*
 * Removes an installed gateway product by validating its install folder and then running its
 * removal wizard with administrator rights. MachineIdentity turns the folder name into the fixed
 * set of product, service and data paths for one of two release variants. Main checks the
 * arguments and the folder, relaunches itself elevated through the shell when the caller is not an
 * administrator, and then runs a copy of the wizard from a freshly created sibling directory.
 * MachinePaths holds the checks used along the way: canonical fixed NTFS paths, owner and DACL
 * inspection, exact template matching, and handle-based opening and deletion that rejects links
 * and junctions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Derives all names and paths for one product variant from a single flag, so the stable and QA
/// installs never share a service, registry key or data folder.
/// </summary>
internal sealed class MachineIdentity
{
    internal const string StableProduct = "Bririvan Master Gateway";
    internal const string QaProduct = "Bririvan Master Gateway Update Test";
    internal const string ProgramParent = @"C:\Bririvan Mastersoftware";
    internal readonly string Product;
    internal readonly string Profile;
    internal readonly string Service;
    internal readonly string Display;
    internal readonly string Channel;
    internal readonly string DataName;
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Each field is a ternary on qa, so the two variants differ only in these six values, and
    /// every path property below is built from them.
    /// </summary>
    internal MachineIdentity(bool qa)
    {
        Product = qa ? QaProduct : StableProduct;
        Profile = qa ? "bririvan-gateway-update-test" : StableProduct;
        Service = qa ? "BririvanGatewayUpdateQA" : "BririvanGatewayUpdate";
        Display = "Bririvan Gateway Update Service" + (qa ? " QA" : "");
        DataName = qa ? "MasterGatewayQA" : "MasterGateway";
        Channel = qa ? "qa" : "stable";
    }
    /// <summary>
    /// Accepts only the two exact product names, compared case-sensitively; any other name throws,
    /// which Main turns into exit code 3.
    /// </summary>
    internal static MachineIdentity FromProduct(string name) { return name == QaProduct || name == StableProduct ? new MachineIdentity(name == QaProduct) : throw new ArgumentException("Unknown machine product identity."); }
    internal string Key { get { return @"Software\Bririvan\" + DataName; } }
    internal string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Service; } }
    /// <summary>
    /// For the stable variant this gives "C:\Bririvan Mastersoftware\Bririvan Master Gateway"; Main
    /// requires the running executable's folder to equal it.
    /// </summary>
    internal string Program { get { return Path.Combine(ProgramParent, Product); } }
    internal string ProgramExe { get { return Path.Combine(Program, Product + ".exe"); } }
    internal string ProgramFilesRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bririvan"); } }
    internal string ServiceRoot { get { return Path.Combine(ProgramFilesRoot, Service); } }
    internal string ServiceExe { get { return Path.Combine(ServiceRoot, Service + ".exe"); } }
    internal string Maintenance { get { return Path.Combine(ServiceRoot, "Maintenance.exe"); } }
    internal string CommonData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bririvan"); } }
    internal string Data { get { return Path.Combine(CommonData, DataName); } }
    /// <summary>
    /// Unlike Data, this folder is not suffixed with DataName, so both variants resolve Session and
    /// Lock to the same location.
    /// </summary>
    internal string Session { get { return Path.Combine(CommonData, "GatewaySession"); } }
    internal string Lock { get { return Path.Combine(Session, "Device.lock"); } }
    internal string Update { get { return Path.Combine(Data, "Update"); } }
    internal string Journal { get { return Path.Combine(Data, "Journal"); } }
    internal string ServiceLogs { get { return Path.Combine(Data, "ServiceLogs"); } }
    internal string Calibration { get { return Path.Combine(Data, "Calibration"); } }
    internal string Devices { get { return Path.Combine(Data, "Devices"); } }
    internal string Login { get { return Path.Combine(Program, "GatewayLogin.exe"); } }
    internal string Uninstaller { get { return Path.Combine(Program, "GatewayRemove.exe"); } }
    internal string UninstallWizard { get { return Path.Combine(Program, "GatewayRemoveWizard.exe"); } }
}

internal static class GatewayRemove
{
    /// <summary>
    /// In milliseconds the wizard limit is 600000 and the elevated launcher limit is 660000, one
    /// minute longer, so the inner wizard run can reach its own timeout and report back before the
    /// outer wait gives up.
    /// </summary>
    private const int WizardTimeout = 10 * 60 * 1000;
    private const int ElevatedLauncherTimeout = 11 * 60 * 1000;
    /// <summary>
    /// Returns 87 for bad arguments, 2 when running from the wrong folder, 3 for other failures,
    /// and otherwise the exit code of the elevated relaunch or of the wizard.
    /// </summary>
    private static int Main(string[] args)
    {
        // The "--delete-app-data" check comes first and matches by prefix, ignoring case, so any
        // argument beginning with it is refused even before the general argument check.
        if (args.Any(arg => arg.StartsWith("--delete-app-data", StringComparison.OrdinalIgnoreCase))) return 87;
        // Accepted only with no arguments or with exactly one argument equal to "/S", which
        // selects quiet mode.
        if (args.Length != 0 && (args.Length != 1 || args[0] != "/S")) return 87;
        try
        {
            string install = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // The last folder name picks the variant; for example "...\Bririvan Master Gateway
            // Update Test" selects QA, and an unknown name throws into the catch below.
            MachineIdentity identity = MachineIdentity.FromProduct(Path.GetFileName(install));
            // Comparing against identity.Program, which starts at the fixed ProgramParent, refuses
            // a copy that was placed under a product-named folder anywhere else.
            if (!String.Equals(install, identity.Program, StringComparison.OrdinalIgnoreCase)) return 2;
            // Switching to the system directory means the processes started below do not inherit
            // the install folder as their working directory.
            Environment.CurrentDirectory = Environment.SystemDirectory; bool quiet = args.Length == 1;
            // A non-administrator relaunches this same uninstaller through the shell with the
            // "runas" verb and returns its result; quiet runs wait at most
            // ElevatedLauncherTimeout, and interactive runs wait without a limit.
            using (WindowsIdentity current = WindowsIdentity.GetCurrent()) { if (!new WindowsPrincipal(current).IsInRole(WindowsBuiltInRole.Administrator)) { ProcessStartInfo elevated = new ProcessStartInfo(identity.Uninstaller, quiet ? "/S" : "") { Verb = "runas", WorkingDirectory = Environment.SystemDirectory, UseShellExecute = true }; bool exited; return Run(elevated, quiet ? ElevatedLauncherTimeout : -1, out exited); } }
            // The install folder must match the Rx template exactly, and each folder above it must
            // pass the ACL check; the wizard file itself must pass the file ACL check before it is
            // copied.
            MachinePaths.VerifyDirectory(install, MachinePaths.Rx, false); MachinePaths.VerifyFile(identity.UninstallWizard);
            // The random GUID suffix makes the sibling name unique, so EnsureDirectory creates it
            // new instead of adopting an existing folder.
            string retired = identity.Program + ".remove-" + Guid.NewGuid().ToString("N");
            // remove starts true, so the directory is cleaned up if anything before the wizard
            // launch throws.
            MachinePaths.EnsureDirectory(retired, MachinePaths.Rx); bool remove = true;
            // The wizard runs from the copy in the new directory and is given the install root
            // after "_?=". When a quiet run times out, remove comes back false and the directory
            // is left in place, because the copy may still be running.
            try { string wizardCopy = Path.Combine(retired, "GatewayRemoveWizard.exe"); File.Copy(identity.UninstallWizard, wizardCopy); MachinePaths.SetAdministratorOwner(wizardCopy); return RunWizard(wizardCopy, install, quiet, quiet ? WizardTimeout : -1, out remove); }
            finally { if (remove) MachinePaths.RemoveTree(retired); }
        }
        catch (System.ComponentModel.Win32Exception ex) { return ex.NativeErrorCode == 1223 ? 1223 : 3; }
        catch (Exception) { return 3; }
    }
    /// <summary>
    /// Builds the wizard command line, with "/S " first in quiet mode, and delegates to Run; exited
    /// reports whether the wizard finished within the timeout.
    /// </summary>
    internal static int RunWizard(string wizard, string installRoot, bool quiet, int timeout, out bool exited)
    {
        return Run(new ProcessStartInfo(wizard, (quiet ? "/S " : "") + "_?=" + installRoot) { WorkingDirectory = Environment.SystemDirectory, UseShellExecute = false }, timeout, out exited);
    }
    /// <summary>
    /// A timeout of -1 waits indefinitely. exited is set true before the start, so a start that
    /// throws or returns no process still lets the caller delete its files; it is false only while
    /// a started process has not ended.
    /// </summary>
    private static int Run(ProcessStartInfo start, int timeout, out bool exited)
    {
        exited = true;
        // A null process yields 3. A wait that runs out yields 1460 with exited still false.
        // Otherwise the child's exit code is returned.
        using (Process process = Process.Start(start))
        { if (process == null) return 3; exited = false; if (!process.WaitForExit(timeout)) return 1460; exited = true; return process.ExitCode; }
    }
}

/// <summary>
/// Path and security checks shared by the remover. Paths must be canonical and on fixed NTFS
/// volumes; directories are compared with SDDL templates or with the rule that untrusted principals
/// get no write access; and deletion goes through handles opened with reparse points rejected.
/// </summary>
internal static class MachinePaths
{
    /// <summary>
    /// Security descriptors in SDDL form. VerifyDirectory and EnsureDirectory compare a directory's
    /// owner, group and DACL with one of these entry by entry, and CreateProtectedDirectory applies
    /// one at creation.
    /// </summary>
    internal const string Rx = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;GRGX;;;BU)";
    internal const string Private = "O:SYG:SYD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";
    internal const string Calibration = "O:BAG:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;;0x1201bf;;;BU)(A;OICIIO;0x1301bf;;;BU)";
    private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    private const int Delete = 0x10000;
    private const int ReadAttributes = 0x80;
    private const int DirectoryBit = 1 << 4;
    private const int ReparseBit = 1 << 10;

    /// <summary>
    /// The SIDs accepted as owners and ignored in DACL checks: LocalSystem, the built-in
    /// Administrators group, and the TrustedInstaller service SID above.
    /// </summary>
    internal static bool Trusted(string sid) { return sid == "S-1-5-18" || sid == "S-1-5-32-544" || sid == TrustedInstaller; }
    /// <summary>
    /// Throws unless the owner is trusted, a DACL is present, and no untrusted allow entry grants a
    /// right in the dangerous mask that an earlier deny entry has not removed. systemAncestor drops
    /// bits 1, 2, 4 and 8 from that mask. removableShortcut drops bit 16, the class's Delete right,
    /// and bit 6.
    /// </summary>
    internal static void CheckAcl(string path, RawSecurityDescriptor descriptor, bool systemAncestor, bool removableShortcut = false)
    {
        if (descriptor.Owner == null || !Trusted(descriptor.Owner.Value) || descriptor.DiscretionaryAcl == null) throw new IOException(path + ": owner or DACL is not trusted.");
        uint dangerousWriteMask = (uint)((systemAncestor ? 0 : (1 << 1) | (1 << 2) | (1 << 4) | (1 << 8)) | (1 << 6) | (1 << 16) | (1 << 18) | (1 << 19));
        if (removableShortcut) dangerousWriteMask &= ~((uint)((1 << 16) | (1 << 6)));
        Dictionary<SecurityIdentifier, uint> denied = new Dictionary<SecurityIdentifier, uint>();
        SecurityIdentifier world = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        foreach (GenericAce generic in descriptor.DiscretionaryAcl)
        {
            // Inherit-only entries do not apply to this object itself, so they are skipped.
            if ((generic.AceFlags & AceFlags.InheritOnly) != 0) continue;
            // Any entry that is not a QualifiedAce, such as a compound entry, cannot be judged and
            // fails the check.
            QualifiedAce entry = generic as QualifiedAce; if (entry == null) throw new IOException(path + ": unsupported DACL entry.");
            if (Trusted(entry.SecurityIdentifier.Value)) continue;
            uint mask = ExpandGenerics(entry.AccessMask);
            // Deny entries count only if they appear earlier in the DACL than the allow entry. A
            // deny for the entry's own SID or for Everyone cancels the matching bits.
            uint earlierDenial; denied.TryGetValue(entry.SecurityIdentifier, out earlierDenial);
            uint earlierWorldDenial; denied.TryGetValue(world, out earlierWorldDenial);
            // Only plain, non-callback deny entries are recorded, because conditional denies may
            // not apply at access time.
            if (entry.AceQualifier == AceQualifier.AccessDenied && generic is CommonAce && !entry.IsCallback) denied[entry.SecurityIdentifier] = earlierDenial | mask;
            // For example, an allow of bit 1 to Users throws unless an earlier plain deny to Users
            // or to Everyone already covered bit 1.
            if (entry.AceQualifier == AceQualifier.AccessAllowed && ((mask & dangerousWriteMask & ~(earlierDenial | earlierWorldDenial)) != 0)) throw new IOException(path + ": untrusted principal can modify, delete or replace files (" + entry.SecurityIdentifier.Value + ").");
        }
    }
    /// <summary>
    /// Requires a drive-letter path such as "C:\x" that GetFullPath leaves unchanged apart from a
    /// trailing backslash, on a fixed NTFS drive. Returns the drive root, such as "C:\".
    /// </summary>
    internal static string LocalPath(string path) { if (String.IsNullOrEmpty(path) || path.Length < 3 || path[1] != ':' || path[2] != '\\' || !String.Equals(path.TrimEnd('\\'), Path.GetFullPath(path).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) throw new IOException(path + ": expected a canonical local path."); DriveInfo drive = new DriveInfo(Path.GetPathRoot(path)); if (drive.DriveType != DriveType.Fixed || !String.Equals(drive.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase)) throw new IOException(path + ": expected a fixed NTFS volume."); return drive.RootDirectory.FullName; }
    /// <summary>
    /// Only "not found" errors mean missing; access or other I/O errors propagate to the caller.
    /// </summary>
    internal static bool Exists(string path) { try { File.GetAttributes(path); return true; } catch (FileNotFoundException) { return false; } catch (DirectoryNotFoundException) { return false; } }
    /// <summary>
    /// Walks from the drive root to path, checking each level. The root and CommonApplicationData
    /// get the relaxed systemAncestor check, middle folders get CheckAcl, and only the last folder
    /// is compared with the template. For "C:\A\B" it checks "C:\", then "C:\A" by ACL, then
    /// "C:\A\B" against the template.
    /// </summary>
    internal static void VerifyDirectory(string path, string template, bool allowMissing)
    {
        string root = LocalPath(path), current = root; string[] parts = path.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        VerifyOne(root, null, true);
        // With allowMissing the walk stops at the first missing level. Without it, VerifyOne is
        // still called on the missing entry, and GetAttributes throws there.
        for (int i = 0; i < parts.Length; i++) { current = Path.Combine(current, parts[i]); if (!Exists(current)) { if (allowMissing) break; } VerifyOne(current, i == parts.Length - 1 ? template : null, String.Equals(current, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringComparison.OrdinalIgnoreCase)); }
    }
    internal static void VerifyOne(string path, string template, bool systemAncestor)
    {
        // The directory bit must be set and the reparse bit clear, which rules out files,
        // junctions and symbolic links.
        FileAttributes attrs = File.GetAttributes(path); if ((attrs & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory) throw new IOException(path + ": not a regular directory.");
        RawSecurityDescriptor actual = new RawSecurityDescriptor(Directory.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner | AccessControlSections.Group).GetSecurityDescriptorBinaryForm(), 0);
        if (template != null) CheckTemplate(path, actual, new RawSecurityDescriptor(template)); else CheckAcl(path, actual, systemAncestor);
    }
    private static void CheckTemplate(string path, RawSecurityDescriptor actual, RawSecurityDescriptor expected)
    {
        // Owner and group must be equal, DACL inheritance must be blocked, and the entry counts
        // must agree before the entries are compared one by one.
        if (!expected.Owner.Equals(actual.Owner) || !expected.Group.Equals(actual.Group) || (actual.ControlFlags & ControlFlags.DiscretionaryAclProtected) == 0 || actual.DiscretionaryAcl == null || actual.DiscretionaryAcl.Count != expected.DiscretionaryAcl.Count) throw new IOException(path + ": unexpected owner, group or protection policy.");
        // Entries are compared by position, so the same entries in a different order fail. Masks
        // are compared after generic expansion, so generic and specific spellings of the same
        // rights match.
        for (int i = 0; i < expected.DiscretionaryAcl.Count; i++) { CommonAce got = actual.DiscretionaryAcl[i] as CommonAce; CommonAce want = (CommonAce)expected.DiscretionaryAcl[i]; if (got == null || got.AceType != want.AceType || got.AceFlags != want.AceFlags || !got.SecurityIdentifier.Equals(want.SecurityIdentifier) || ExpandGenerics(got.AccessMask) != ExpandGenerics(want.AccessMask)) throw new IOException(path + ": unexpected DACL."); }
    }
    /// <summary>
    /// Each of the four generic bits adds a fixed set of specific rights, and the top four bits are
    /// then cleared, so only specific rights are compared or tested.
    /// </summary>
    private static uint ExpandGenerics(int mask) { uint value = (uint)mask; if ((value & 0x80000000U) != 0) value |= 0x120089U; if ((value & 0x40000000U) != 0) value |= 0x120116U; if ((value & 0x20000000U) != 0) value |= 0x1200A0U; if ((value & 0x10000000U) != 0) value |= 0x1F01FFU; return value & 0x0fffffffU; }
    /// <summary>
    /// An existing directory must already match the template and is never altered. A new one is
    /// created only after its parent chain passes, and it is verified again after creation.
    /// </summary>
    internal static void EnsureDirectory(string path, string template) { if (Exists(path)) { VerifyDirectory(path, template, false); return; } VerifyDirectory(Path.GetDirectoryName(path), null, false); CreateProtectedDirectory(path, template); VerifyDirectory(path, template, false); }
    internal static void CreateProtectedDirectory(string path, string template)
    {
        // The descriptor bytes are pinned so that the native pointer in SecurityAttributes stays
        // valid for the duration of the CreateDirectory call.
        RawSecurityDescriptor descriptor = new RawSecurityDescriptor(template); byte[] bytes = new byte[descriptor.BinaryLength]; descriptor.GetBinaryForm(bytes, 0);
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        // Only the Private template, whose owner is SYSTEM, runs with SeRestorePrivilege enabled,
        // since that owner differs from the calling administrator.
        try { var security = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Descriptor = pin.AddrOfPinnedObject() }; if (template == Private) { using (new RestorePrivilege()) CreateExclusive(path, ref security); } else CreateExclusive(path, ref security); }
        finally { pin.Free(); }
    }
    /// <summary>
    /// CreateDirectory fails when the entry already exists, so an existing directory or link at
    /// this path is never adopted.
    /// </summary>
    private static void CreateExclusive(string path, ref SecurityAttributes security) { if (!CreateDirectory(path, ref security)) throw NativeError(path, "exclusive directory creation"); }
    /// <summary>
    /// Rejects directories and reparse points and reads only the owner and DACL, then applies
    /// CheckAcl without the systemAncestor relaxation.
    /// </summary>
    internal static void VerifyFile(string path, bool removableShortcut = false) { FileAttributes attrs = File.GetAttributes(path); if ((attrs & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) throw new IOException(path + ": not a regular file."); RawSecurityDescriptor descriptor = new RawSecurityDescriptor(File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner).GetSecurityDescriptorBinaryForm(), 0); CheckAcl(path, descriptor, false, removableShortcut); }
    /// <summary>
    /// Refuses reparse points and changes only the owner section to the Administrators group,
    /// leaving the DACL untouched.
    /// </summary>
    internal static void SetAdministratorOwner(string path)
    {
        SecurityIdentifier admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        FileAttributes attrs = File.GetAttributes(path); if ((attrs & FileAttributes.ReparsePoint) != 0) throw new IOException(path + ": unexpected reparse point.");
        if ((attrs & FileAttributes.Directory) != 0) { DirectorySecurity directory = Directory.GetAccessControl(path, AccessControlSections.Owner); directory.SetOwner(admins); Directory.SetAccessControl(path, directory); }
        else { FileSecurity file = File.GetAccessControl(path, AccessControlSections.Owner); file.SetOwner(admins); File.SetAccessControl(path, file); }
    }
    /// <summary>
    /// Sets the owner first and then recurses into directory entries; GetAttributes is read again
    /// after the owner change.
    /// </summary>
    internal static void SetAdministratorTreeOwner(string root) { SetAdministratorOwner(root); if ((File.GetAttributes(root) & FileAttributes.Directory) == 0) return; foreach (string child in Directory.GetFileSystemEntries(root)) SetAdministratorTreeOwner(child); }
    /// <summary>
    /// The parent handles stay open for the whole deletion and are closed only afterwards, in
    /// reverse order.
    /// </summary>
    internal static void RemoveTree(string path) { using (HoldParents(path)) RemoveEntry(path, true); }
    internal static bool RemoveFile(string path) { using (HoldParents(path)) return RemoveEntry(path, false); }
    /// <summary>
    /// Does nothing if the file is absent. After the move, it asks the system to delete the retired
    /// file later; if that request fails, the file is moved back before the error is thrown.
    /// </summary>
    internal static void RetireLauncher(string path, string retired)
    {
        if (!Exists(path)) return;
        VerifyFile(path);
        File.Move(path, retired);
        if (!MoveFileEx(retired, null, 4))
        { var failure = NativeError(retired, "queue removal"); File.Move(retired, path); throw failure; }
    }
    /// <summary>
    /// Opens without delete access and fails on a missing path. The FileStream takes over the
    /// handle, which is disposed here only on failure.
    /// </summary>
    internal static FileStream OpenRegularRead(string path)
    {
        SafeFileHandle handle = Open(path, false, false, false);
        try { if ((Attributes(handle, path) & DirectoryBit) != 0) throw new IOException(path + ": expected a file."); return new FileStream(handle, FileAccess.Read); }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Owns the ancestor handles from HoldParents and closes them from the deepest to the root.
    /// </summary>
    internal sealed class ParentHandles : IDisposable
    {
        internal readonly List<SafeFileHandle> Items = new List<SafeFileHandle>();
        public void Dispose() { for (int i = Items.Count - 1; i >= 0; i--) Items[i].Dispose(); }
    }
    /// <summary>
    /// Opens every existing ancestor below the drive root as a directory that is not a reparse
    /// point, and keeps the handles open. Because the handles share only reading, these ancestors
    /// cannot be deleted or renamed while they are held.
    /// </summary>
    internal static ParentHandles HoldParents(string path)
    {
        ParentHandles result = new ParentHandles();
        try
        {
            string root = LocalPath(path), current = root; string parent = Path.GetDirectoryName(path);
            if (parent == null) throw new IOException(path + ": invalid parent.");
            // A path directly under the drive root has no ancestors to hold, so the list stays
            // empty.
            if (parent.Length <= root.Length) return result;
            foreach (string part in parent.Substring(root.Length).Split(new[] { '\\' }))
            {
                current = Path.Combine(current, part);
                SafeFileHandle handle = Open(current, false, true, true);
                // A missing ancestor ends the walk; the levels below it cannot exist either.
                if (handle == null) break;
                result.Items.Add(handle);
            }
            return result;
        }
        catch { result.Dispose(); throw; }
    }
    /// <summary>
    /// Returns false when the entry is already gone. Children are removed depth-first through the
    /// same routine before the entry's own handle is marked for deletion, which takes effect when
    /// that handle closes.
    /// </summary>
    private static bool RemoveEntry(string path, bool allowDirectory)
    {
        using (SafeFileHandle handle = Open(path, true, false, true))
        {
            if (handle == null) return false;
            if ((Attributes(handle, path) & DirectoryBit) != 0)
            {
                if (!allowDirectory) throw new IOException(path + ": expected a regular file.");
                foreach (string child in Directory.GetFileSystemEntries(path)) RemoveEntry(child, true);
            }
            // Information class 4 with a value of 1 marks the open handle for deletion, as the
            // "delete" failure message indicates.
            byte one = 1; if (!SetFileInformationByHandle(handle, 4, ref one, 1)) throw NativeError(path, "delete");
            return true;
        }
    }
    /// <summary>
    /// Opens with backup semantics so that directories can be opened, and without following reparse
    /// points, so that a link is opened as itself and then rejected. Returns null only for "not
    /// found" errors when missingOkay is set.
    /// </summary>
    private static SafeFileHandle Open(string path, bool delete, bool directory, bool missingOkay)
    {
        const int ReadData = 1; const int OpenExisting = 3; const int ShareRead = 1;
        const int FlagOpenReparse = 0x00200000; const int FlagBackup = 0x02000000;
        SafeFileHandle handle = CreateFile(path, ReadAttributes | ReadData | (delete ? Delete : 0), ShareRead, IntPtr.Zero, OpenExisting, FlagOpenReparse | FlagBackup, IntPtr.Zero);
        // The error code is read before the handle is disposed, so the disposal cannot overwrite
        // the last error.
        if (handle.IsInvalid) { int error = Marshal.GetLastWin32Error(); handle.Dispose(); if (missingOkay && (error == 2 || error == 3)) return null; var nativeError = new System.ComponentModel.Win32Exception(error); throw new IOException(path + ": " + nativeError.Message, nativeError); }
        try { int attrs = Attributes(handle, path); if ((attrs & ReparseBit) != 0 || (directory && (attrs & DirectoryBit) == 0)) throw new IOException(path + ": link, junction or unexpected entry type."); return handle; }
        catch { handle.Dispose(); throw; }
    }
    /// <summary>
    /// Returns the attribute word from the native by-handle query, so the checks apply to the exact
    /// object that was opened.
    /// </summary>
    private static int Attributes(SafeFileHandle handle, string path) { FileInfo info; if (!GetFileInformationByHandle(handle, out info)) throw NativeError(path, "file attributes"); return info.Attributes; }
    private static IOException NativeError(string path, string action) { var nativeError = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); return new IOException(path + ": " + action + ": " + nativeError.Message, nativeError); }
    /// <summary>
    /// Enables SeRestorePrivilege on the process token for the lifetime of the object; Dispose puts
    /// back the prior state captured in previous and closes the token.
    /// </summary>
    private sealed class RestorePrivilege : IDisposable
    {
        private readonly SafeAccessTokenHandle token;
        private TokenPrivileges previous;
        internal RestorePrivilege()
        {
            if (!OpenProcessToken(GetCurrentProcess(), 0x0028, out token)) throw NativeError("SeRestorePrivilege", "open process token");
            try
            {
                long luid; if (!LookupPrivilegeValue(null, "SeRestorePrivilege", out luid)) throw NativeError("SeRestorePrivilege", "look up privilege");
                var change = new TokenPrivileges { Count = 1, Luid = luid, Attributes = 0x00000002 }; int returned;
                // The call can succeed without assigning the privilege, so a nonzero last error is
                // treated as failure as well.
                if (!AdjustTokenPrivileges(token, false, ref change, Marshal.SizeOf(typeof(TokenPrivileges)), out previous, out returned) || Marshal.GetLastWin32Error() != 0) throw NativeError("SeRestorePrivilege", "enable privilege to assign SYSTEM ownership");
            }
            catch { token.Dispose(); throw; }
        }
        public void Dispose() { try { RestoreTokenPrivileges(token, false, ref previous, 0, IntPtr.Zero, IntPtr.Zero); } finally { token.Dispose(); } }
    }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool MoveFileEx(string existing, string destination, int flags);
    [DllImport("kernel32.dll")] private static extern IntPtr GetCurrentProcess();
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, int access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool LookupPrivilegeValue(string system, string name, out long luid);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivileges privileges, int size, out TokenPrivileges old, out int bytes);
    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)] private static extern bool RestoreTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivileges privileges, int size, IntPtr old, IntPtr bytes);
    /// <summary>
    /// Pack = 4 keeps the 64-bit Luid directly after Count, with no padding, as the native
    /// single-privilege layout expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)] private struct TokenPrivileges { public int Count; public long Luid; public int Attributes; }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateDirectory(string path, ref SecurityAttributes security);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern SafeFileHandle CreateFile(string path, int access, int share, IntPtr security, int disposition, int flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out FileInfo info);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(SafeFileHandle handle, int type, ref byte value, int size);
    /// <summary>
    /// Field order follows the native by-handle information record; only Attributes is read here.
    /// </summary>
    private struct FileInfo { public int Attributes; public int CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow; }
    private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int Inherit; }
}
