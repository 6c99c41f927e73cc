/*
 * Runs a maintenance helper that registers, unregisters or queues a recovery task, or performs a
 * recovery run that swaps the gateway service image. Main picks QA or stable paths from the
 * helper's own location and requires SYSTEM, or an administrator for register and unregister. It
 * then checks that the directories and files are on local NTFS and that their ACLs give modify
 * rights only to identities that Trusted accepts, and only then dispatches the command. Recover
 * holds an exclusive lock file, reads the pending journal and runs MaintenanceEngine through
 * MaintenanceSystem. MaintenanceSystem maps each engine step onto ProtectedFiles operations on the
 * active image and its .next and .previous copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Bririvan.GatewayMachineMaintenance
{
    internal sealed class InstallPaths
    {
        internal readonly string ServiceName;
        internal readonly string DataName;
        internal readonly string ServiceDirectory;
        internal readonly string DataDirectory;

        /// <summary>
        /// The names MachineIdentity gives the QA or the stable channel; every path and the task name
        /// follow from them.
        /// </summary>
        internal InstallPaths(bool qa)
        {
            ServiceName = qa ? "BririvanGatewayUpdateQA" : "BririvanGatewayUpdate";
            DataName = qa ? "MasterGatewayQA" : "MasterGateway";
            ServiceDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bririvan", ServiceName);
            DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bririvan", DataName);
        }

        internal string Helper { get { return Path.Combine(ServiceDirectory, "Maintenance.exe"); } }
        internal string Active { get { return Path.Combine(ServiceDirectory, ServiceName + ".exe"); } }
        /// <summary>
        /// Example: the QA channel yields the task name "BririvanGatewayUpdateQA-Maintenance".
        /// </summary>
        internal string Task { get { return ServiceName + "-Maintenance"; } }
        internal string JournalDirectory { get { return Path.Combine(DataDirectory, "Journal"); } }
        internal string Transaction { get { return Path.Combine(JournalDirectory, "transaction.json"); } }
        internal string Sidecar { get { return Path.Combine(JournalDirectory, "service-maintenance.json"); } }
        internal string LogDirectory { get { return Path.Combine(DataDirectory, "ServiceLogs"); } }
    }

    internal static class Program
    {
        [MTAThread]
        internal static int Main(string[] args)
        {
            // A wrong argument count or an unknown command returns 2 before any file or identity
            // check, which keeps it distinct from 1 for failures.
            if (args.Length != 1) return 2;
            string command = args[0];
            if (command != "--register" && command != "--unregister" && command != "--queue" && command != "--recover") return 2;
            // QA only when this is exactly the QA helper path; any other location keeps the stable
            // paths, which the checks below then refuse.
            InstallPaths qa = new InstallPaths(true);
            InstallPaths paths = string.Equals(Assembly.GetExecutingAssembly().Location, qa.Helper, StringComparison.OrdinalIgnoreCase) ? qa : new InstallPaths(false);
            bool administrative = false;
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    // Recover and queue accept only the SYSTEM account; register and unregister
                    // also accept members of the Administrators role.
                    if (command == "--recover" || command == "--queue") administrative = identity.IsSystem;
                    else administrative = identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
                // If this throws, administrative stays false, so the catch writes only to stderr
                // and never to the log.
                if (!administrative) throw new UnauthorizedAccessException("Unexpected maintenance account.");
                ProtectedFiles.RequireDirectoryTree(paths.ServiceDirectory);
                ProtectedFiles.CheckProtectedFile(paths.Helper, true);
                // The directory and helper ACLs are checked first, then the location. A helper run
                // from anywhere else got the stable paths and fails here.
                if (!string.Equals(Assembly.GetExecutingAssembly().Location, paths.Helper, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Maintenance must run from its fixed installation path.");
                switch (command)
                {
                    case "--register": RecoveryTask.Register(paths); break;
                    case "--unregister": ProtectedFiles.RequireDirectoryTree(paths.JournalDirectory); RecoveryTask.Unregister(paths); break;
                    // Queue uses a dispatch lock that is separate from Recover's execution lock
                    // and fails at once if that lock is held. The transaction file must exist, and
                    // a missing sidecar makes ReadForQueue throw. A task is queued only when the
                    // recorded phase is not terminal.
                    case "--queue": ProtectedFiles.RequireDirectoryTree(paths.JournalDirectory); using (FileStream queue = TryGate(paths, "service-maintenance-dispatch.lock")) { if (queue == null) throw new IOException("Another maintenance command has the dispatch lock."); ProtectedFiles.CheckProtectedFile(paths.Transaction, true); ProtectedFiles.CheckProtectedFile(paths.Sidecar, false); if (!Journal.ReadForQueue(paths.Transaction, paths.Sidecar).Terminal) RecoveryTask.Queue(paths); } break;
                    case "--recover": Recover(paths); break;
                }
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error);
                // Logging happens only after the account check passed, and an error while logging
                // never changes the return value of 1.
                if (administrative) LogError(paths, command, error);
                return 1;
            }
        }

        /// <summary>
        /// With no sidecar, this returns before creating the lock file. A terminal or missing
        /// record also ends quietly, and only then are the image files and the volume touched.
        /// </summary>
        private static void Recover(InstallPaths paths)
        {
            ProtectedFiles.RequireDirectoryTree(paths.JournalDirectory);
            if (!ProtectedFiles.Exists(paths.Sidecar, false)) return;
            using (FileStream gate = TryGate(paths, "service-maintenance.lock"))
            {
                if (gate == null) throw new IOException("Another maintenance run has the execution lock.");
                // The journal ACLs are checked while the lock is held, right before the journal is
                // read.
                ProtectedFiles.CheckProtectedFile(paths.Sidecar, true);
                ProtectedFiles.CheckProtectedFile(paths.Transaction, false);
                MaintenanceRecord record = Journal.ReadPending(paths.Transaction, paths.Sidecar);
                if (record == null) return;
                PreflightFiles(paths);
                // The using blocks dispose the system before the service, which releases the
                // staged image and volume handles first.
                using (WindowsService service = new WindowsService(paths.ServiceName, paths.Active))
                using (MaintenanceSystem system = new MaintenanceSystem(paths, service)) new MaintenanceEngine(system).Run(record);
            }
        }

        /// <summary>
        /// Opens or creates the lock file under a protected descriptor that makes Administrators
        /// the owner and grants full access only to SYSTEM and Administrators. FileShare.None makes
        /// a second opener fail while the returned stream is alive. The file is never deleted, so
        /// holding it open is the lock.
        /// </summary>
        internal static FileStream TryGate(InstallPaths paths, string name)
        {
            string path = Path.Combine(paths.JournalDirectory, name);
            ProtectedFiles.CheckProtectedFile(path, false);
            FileSecurity security = new FileSecurity();
            security.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)");
            try { return new FileStream(path, FileMode.OpenOrCreate, FileSystemRights.ReadData | FileSystemRights.WriteData, FileShare.None, 4096, FileOptions.None, security); }
            catch (IOException error) { if ((error.HResult & 0xffff) == 32) return null; throw; }
        }

        /// <summary>
        /// The active image must exist. The staged, backup and temporary names may be absent, but
        /// if present they must pass the type and ACL checks before the engine uses them.
        /// </summary>
        private static void PreflightFiles(InstallPaths paths)
        {
            ProtectedFiles.CheckProtectedFile(paths.Active, true);
            ProtectedFiles.CheckProtectedFile(paths.Active + ".next", false);
            ProtectedFiles.CheckProtectedFile(paths.Active + ".previous", false);
            ProtectedFiles.CheckProtectedFile(paths.Active + ".previous.maintenance-tmp", false);
            ProtectedFiles.CheckProtectedFile(paths.Sidecar + ".maintenance-tmp", false);
        }

        private static void LogError(InstallPaths paths, string command, Exception error)
        {
            try
            {
                ProtectedFiles.RequireDirectoryTree(paths.LogDirectory);
                string path = Path.Combine(paths.LogDirectory, "maintenance.log");
                ProtectedFiles.CheckProtectedFile(path, false);
                // The log is deleted rather than trimmed once it passes 262144 bytes, so it starts
                // over from the next entry.
                if (File.Exists(path) && new FileInfo(path).Length > 262144) File.Delete(path);
                File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + command + " " + error + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidDataException) { }
        }
    }

    /// <summary>
    /// Holds at most one open verified image in staged. CheckCandidate and CheckPrevious open it,
    /// and InstallCandidate and RestorePrevious rename that same handle onto the active path. Each
    /// check must therefore come directly before its replacement.
    /// </summary>
    internal sealed class MaintenanceSystem : IMaintenanceSystem, IDisposable
    {
        private readonly InstallPaths paths;
        private readonly WindowsService service;
        private readonly SafeFileHandle volume;
        private ProtectedFiles.VerifiedImage staged;

        internal MaintenanceSystem(InstallPaths paths, WindowsService service)
        {
            this.paths = paths;
            this.service = service;
            // The volume handle is opened at construction, so an unusable volume fails before the
            // engine changes any phase.
            volume = ProtectedFiles.OpenVolumeForFlush(paths.Active);
        }

        public string ActiveHash() { return ProtectedFiles.Hash(paths.Active); }
        public void CheckCandidate(string expected) { OpenStaged(paths.Active + ".next", expected); }
        public void CheckPrevious(string expected) { OpenStaged(paths.Active + ".previous", expected); }

        public void SavePrevious(string expected) { ProtectedFiles.Backup(paths.Active, paths.Active + ".previous", expected); }
        public void InstallCandidate(string expected) { ReplaceStaged(); }
        public void RestorePrevious(string expected) { ReplaceStaged(); }
        public void Stop(bool failedCandidate) { service.Stop(failedCandidate); }
        /// <summary>
        /// Flushing the volume before each start writes the preceding rename to disk before the
        /// service runs the new image.
        /// </summary>
        public bool StartVerified() { ProtectedFiles.FlushVolume(volume); return service.StartVerified(); }

        /// <summary>
        /// Rereads the protected journal and requires that only the phase differs from the record
        /// in memory. A journal that has since vanished, turned terminal, or changed id, state or
        /// hashes throws before anything is written.
        /// </summary>
        public void Persist(MaintenanceRecord record)
        {
            MaintenanceRecord current = Journal.ReadPending(paths.Transaction, paths.Sidecar);
            if (current == null || Guid.ParseExact(current.TransactionId, "D") != Guid.ParseExact(record.TransactionId, "D") || current.State != record.State || current.PreviousSha256 != record.PreviousSha256 || current.CandidateSha256 != record.CandidateSha256) throw new InvalidDataException("The protected maintenance journal changed while processing it.");
            Journal.Write(paths.Sidecar, record);
        }

        /// <summary>
        /// Any previously staged handle is released first, so switching from candidate to previous
        /// never holds two images open.
        /// </summary>
        private void OpenStaged(string path, string expected) { ReleaseStaged(); staged = ProtectedFiles.OpenImage(path, expected, true); }
        /// <summary>
        /// The using block disposes the image after the rename, and the field is cleared so Dispose
        /// does not close it twice.
        /// </summary>
        private void ReplaceStaged() { using (staged) staged.Replace(paths.Active); staged = null; }
        public void Dispose() { ReleaseStaged(); volume.Dispose(); }
        private void ReleaseStaged() { if (staged != null) staged.Dispose(); staged = null; }
    }

    internal static class ProtectedFiles
    {
        private const int ReplaceRights = 0x000d0040;
        private const int WriteRights = 0x00000116;
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool MoveFileEx(string source, string destination, uint flags);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, IntPtr information, uint size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool FlushFileBuffers(SafeFileHandle handle);

        /// <summary>
        /// Example for C:\Program Files\Bririvan\X: the chain is pushed from X up to C:\ and popped
        /// from the root down. Every level must be an existing directory that is not a reparse
        /// point, and only X is checked with the full set of rights.
        /// </summary>
        internal static void RequireDirectoryTree(string path)
        {
            string full = Path.GetFullPath(path);
            string root = Path.GetPathRoot(full);
            DriveInfo drive = new DriveInfo(root);
            if (drive.DriveType != DriveType.Fixed || drive.DriveFormat != "NTFS") throw new IOException("Maintenance requires a local NTFS directory: " + path);
            Stack<DirectoryInfo> chain = new Stack<DirectoryInfo>();
            for (DirectoryInfo item = new DirectoryInfo(full); item != null; item = item.Parent) chain.Push(item);
            while (chain.Count != 0)
            {
                DirectoryInfo item = chain.Pop();
                if (!Exists(item.FullName, true)) throw new DirectoryNotFoundException(item.FullName);
                RawSecurityDescriptor security = Descriptor(item.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner));
                // Ancestors are checked with ancestor true: only ReplaceRights are forbidden and
                // inherit-only entries are ignored.
                VerifyAcl(security, chain.Count != 0, item.FullName);
            }
        }

        /// <summary>
        /// A missing optional file passes. An existing one must be a plain file, not a reparse
        /// point, and must pass the non-ancestor ACL rule.
        /// </summary>
        internal static void CheckProtectedFile(string path, bool required)
        {
            if (Exists(path, false)) { VerifyAcl(Descriptor(File.GetAccessControl(path, AccessControlSections.Access | AccessControlSections.Owner)), false, path); return; }
            if (required) throw new FileNotFoundException("Missing protected maintenance file.", path);
        }

        private static RawSecurityDescriptor Descriptor(FileSystemSecurity security) { return new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(), 0); }

        /// <summary>
        /// The owner must be accepted by Trusted and the DACL must be present. Entries that are not
        /// qualified ACEs are rejected, and entries for Trusted identities are skipped.
        /// </summary>
        internal static void VerifyAcl(RawSecurityDescriptor security, bool ancestor, string path)
        {
            if (!Trusted(security.Owner) || security.DiscretionaryAcl == null) throw new InvalidDataException("Untrusted owner or missing DACL: " + path);
            int forbidden = ancestor ? ReplaceRights : 0x000d0156;
            Dictionary<SecurityIdentifier, int> denies = new Dictionary<SecurityIdentifier, int>();
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            foreach (GenericAce generic in security.DiscretionaryAcl)
            {
                QualifiedAce ace = generic as QualifiedAce;
                if (ace == null) throw new InvalidDataException("Unrecognized access rule on protected path: " + path);
                if (Trusted(ace.SecurityIdentifier)) continue;
                int mask = ace.AccessMask;
                // Two generic bits are widened into sets of specific rights first, so a generic
                // grant is judged like the specific rights it includes.
                if ((mask & 0x10000000) != 0) mask |= 0x000d0156;
                if ((mask & 0x40000000) != 0) mask |= WriteRights;
                // Inherit-only entries do not apply to this object; they fail the check only on
                // the target itself, when they are allow entries with forbidden bits.
                if ((generic.AceFlags & AceFlags.InheritOnly) != 0)
                {
                    if (!ancestor && ace.AceQualifier == AceQualifier.AccessAllowed && (mask & forbidden) != 0) throw new InvalidDataException("A non-administrative identity can inherit write access on a protected path: " + path);
                    continue;
                }
                int blocked;
                denies.TryGetValue(ace.SecurityIdentifier, out blocked);
                // Only plain, non-callback deny entries count. They add up per identity and cover
                // only allow entries that come after them, which follows DACL order.
                if (ace.AceQualifier == AceQualifier.AccessDenied && !ace.IsCallback && ace is CommonAce) denies[ace.SecurityIdentifier] = blocked | mask;
                if (ace.AceQualifier == AceQualifier.AccessAllowed)
                {
                    int globallyBlocked;
                    denies.TryGetValue(everyone, out globallyBlocked);
                    // Example: if Everyone was denied a right by an earlier entry, a later allow
                    // of that right for another identity passes; the same allow placed before the
                    // deny fails.
                    if ((mask & forbidden & ~(globallyBlocked | blocked)) != 0) throw new InvalidDataException("A non-administrative identity can modify or replace a protected path: " + path);
                }
            }
        }

        private static bool Trusted(SecurityIdentifier sid)
        {
            // Accepts LocalSystem, built-in Administrators, and one fixed service SID compared as
            // a string.
            return sid != null && (sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.Value == "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
        }

        /// <summary>
        /// Returns false only when the path is missing. A reparse point, or a file where a
        /// directory was expected or the reverse, throws. Other access errors propagate.
        /// </summary>
        internal static bool Exists(string path, bool directory)
        {
            FileAttributes attributes;
            try { attributes = File.GetAttributes(path); }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            if ((attributes & FileAttributes.ReparsePoint) != 0 || ((attributes & FileAttributes.Directory) != 0) != directory) throw new IOException("Unexpected file type or reparse point: " + path);
            return true;
        }

        internal static void RequireFile(string path) { if (!Exists(path, false)) throw new FileNotFoundException("Missing maintenance file.", path); }

        internal static string Hash(string path)
        {
            RequireFile(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) return Hash(stream);
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with the dashes removed, the exact form HashPattern
        /// accepts.
        /// </summary>
        private static string Hash(Stream stream)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        internal static void RequireHash(string path, string expected) { if (Hash(path) != expected) throw new InvalidDataException("SHA-256 does not match the authorized service image: " + path); }

        internal static void Backup(string source, string destination, string expected)
        {
            RequireHash(source, expected);
            // The copy passes true, so the backup also gets an execute-and-read entry for built-in
            // Users; the hash is checked on both sides of the copy.
            WriteAtomic(destination, delegate(Stream output) { using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read)) input.CopyTo(output); }, true);
            RequireHash(destination, expected);
        }

        /// <summary>
        /// Opens the image through a handle whose share mode denies other writers. The hash and ACL
        /// are checked through that same handle, so the content renamed later is exactly what was
        /// hashed.
        /// </summary>
        internal static VerifiedImage OpenImage(string path, string expected, bool verifyAcl)
        {
            SafeFileHandle handle = CreateFile(path, 0x80000000 | 0x00010000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid) { Win32Exception error = new Win32Exception(Marshal.GetLastWin32Error(), "Unable to lock service image: " + path); handle.Dispose(); throw error; }
            FileStream stream = null;
            try
            {
                FileInformation information;
                if (!GetFileInformationByHandle(handle, out information)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Attributes with either of the two tested bits, or any second hard link, reject
                // the file.
                if ((information.Attributes & 0x410) != 0 || information.Links != 1) throw new InvalidDataException("Expected a regular service image with one name: " + path);
                stream = new FileStream(handle, FileAccess.Read);
                if (verifyAcl) VerifyAcl(Descriptor(stream.GetAccessControl()), false, path);
                if (Hash(stream) != expected) throw new InvalidDataException("SHA-256 does not match the authorized service image: " + path);
                return new VerifiedImage(stream);
            }
            catch
            {
                // Once the FileStream wraps the handle, it owns it, so only one of the two is
                // disposed.
                if (stream == null) handle.Dispose(); else stream.Dispose();
                throw;
            }
        }

        internal static SafeFileHandle OpenVolumeForFlush(string path)
        {
            // Example: "C:\Program Files\..." has root "C:\", trimmed to "C:", giving the device
            // path "\\.\C:".
            string root = @"\\.\" + Path.GetPathRoot(path).TrimEnd('\\');
            SafeFileHandle handle = CreateFile(root, 0x40000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (!handle.IsInvalid) return handle;
            Win32Exception error = new Win32Exception(Marshal.GetLastWin32Error(), "Unable to open local volume for durable service replacement: " + root);
            handle.Dispose();
            throw error;
        }

        internal static void FlushVolume(SafeFileHandle volume)
        {
            if (!FlushFileBuffers(volume)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to flush the service image rename.");
        }

        /// <summary>
        /// The temporary file sits beside the target, so the final MoveFileEx is a rename within
        /// one directory. It gets a protected DACL with full access for SYSTEM and Administrators
        /// only, is written through and flushed to disk, and is then moved over the target.
        /// </summary>
        internal static void WriteAtomic(string path, Action<Stream> write, bool executableByUsers = false)
        {
            string temporary = path + ".maintenance-tmp";
            // A temporary file left by an interrupted earlier write is deleted, because CreateNew
            // would fail on it.
            if (Exists(temporary, false)) File.Delete(temporary);
            string access = "D:P(A;;FA;;;SY)(A;;FA;;;BA)";
            if (executableByUsers) access += "(A;;0x1200a9;;;BU)";
            FileSecurity security = new FileSecurity();
            security.SetSecurityDescriptorSddlForm(access, AccessControlSections.Access);
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.WriteThrough, security))
            {
                write(stream);
                stream.Flush(true);
            }
            Move(temporary, path);
        }

        private static void Move(string source, string destination)
        {
            // The result is ignored; the call is there to throw if the destination is a directory
            // or a reparse point.
            Exists(destination, false);
            if (!MoveFileEx(source, destination, 9)) throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to replace " + destination);
        }

        internal sealed class VerifiedImage : IDisposable
        {
            private readonly FileStream stream;
            internal VerifiedImage(FileStream stream) { this.stream = stream; }

            /// <summary>
            /// Builds the native rename buffer: a 64-bit 1 at offset 0, a null pointer at 8, the
            /// name's byte length without the terminator at 16, and the name from 20. Example: a
            /// 10-character path gives 22 name bytes, a 42-byte buffer and a length field of 20.
            /// </summary>
            internal void Replace(string destination)
            {
                Exists(destination, false);
                byte[] name = Encoding.Unicode.GetBytes(destination + "\0");
                int size = checked(20 + name.Length);
                IntPtr information = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.WriteInt64(information, 0, 1L);
                    Marshal.WriteIntPtr(information, 8, IntPtr.Zero);
                    Marshal.WriteInt32(information, 16, checked(name.Length - 2));
                    Marshal.Copy(name, 0, IntPtr.Add(information, 20), name.Length);
                    if (!SetFileInformationByHandle(stream.SafeFileHandle, 3, information, checked((uint)size))) throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to replace " + destination);
                }
                finally { Marshal.FreeHGlobal(information); }
            }

            public void Dispose() { stream.Dispose(); }
        }

        /// <summary>
        /// The field order must match the native structure that GetFileInformationByHandle fills,
        /// because the struct is passed by layout.
        /// </summary>
        private struct FileInformation
        {
            internal uint Attributes, CreationLow, CreationHigh, AccessLow, AccessHigh, WriteLow, WriteHigh, Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
        }
    }
}
