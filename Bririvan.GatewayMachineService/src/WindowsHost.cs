/*
 * Implements the update host on Windows: program and service folders under Program Files,
 * journals, staged packages and logs under ProgramData, and the installed version read from the
 * 64-bit registry view. Every use of an installer first verifies its hash, signature and file
 * version. Downloads land in a .partial file that is renamed only after verification. The device
 * lock is an exclusive open of a shared lock file, installers run in a job group with time limits,
 * and service binary replacement is tracked in a maintenance record tied to a transaction id and
 * journal state, so a restart can tell which phase an unfinished replacement belongs to.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32;
using Bririvan.GatewayUpdateGuardian;

namespace Bririvan.GatewayMachineService {
    sealed class WindowsHost : IUpdateHost {
        readonly MachineIdentity identity;
        readonly string program;
        readonly string service;
        readonly string update;
        readonly string device;
        readonly string pin;
        readonly string maintenancePath;
        readonly FeedClient feed;
        readonly DurableJournal log;
        internal readonly string JournalPath;
        /// <summary>
        /// Earliest time another maintenance queue request may be sent, 15 seconds after the
        /// previous one.
        /// </summary>
        DateTime nextQueue;

        internal WindowsHost(MachineIdentity identity, TrustResources trust) {
            this.identity = identity; pin = trust.Pin;
            feed = new FeedClient(identity, trust.KeyXml);

            program = identity.Program;
            service = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bririvan", identity.Service);
            string runtime = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bririvan");
            string data = Path.Combine(runtime, identity.DataName);
            update = Path.Combine(data, "Update");
            device = Path.Combine(runtime, "GatewaySession", "Device.lock");
            string journals = Path.Combine(data, "Journal");
            string logs = Path.Combine(data, "ServiceLogs");
            // Construction fails unless each working directory and the lock file pass
            // ProtectedPath checks.
            foreach (string directory in new[] { service, update, journals, logs, Path.GetDirectoryName(device) }) ProtectedPath.VerifyDirectory(directory);
            ProtectedPath.VerifyFile(device);
            JournalPath = Path.Combine(journals, "transaction.json");
            maintenancePath = Path.Combine(journals, "service-maintenance.json");
            log = new DurableJournal(Path.Combine(logs, "service.log"));
        }
        internal Journal Read() { ProtectedPath.VerifyFile(JournalPath); return Journal.Load(JournalPath); }
        /// <summary>
        /// Creates the first journal from the registered version and its staged installer; if a
        /// journal already exists it is repaired instead.
        /// </summary>
        internal void Seed(string version) {
            ProtectedPath.VerifyDirectory(program);
            if (InstalledVersion() != version) throw new InvalidDataException("Seed version differs from the registered installation.");
            if (File.Exists(JournalPath)) { SeedExisting(Read(), version, VerifyBaseline, Save); return; }
            string file = Package.FileName(version);
            string path = Path.Combine(update, file);
            ProtectedPath.VerifyFile(path);
            // The installer stays open while its identity is checked and its size and digest are
            // recorded.
            using (var stream = File.OpenRead(path)) {
                VerifyInstallerIdentity(path, version);
                var seed = new Journal { Source = new Package { Version = version, File = file, Size = stream.Length, Hash = Package.Digest(stream) } };
                WriteSeed(seed);
            }
        }
        /// <summary>
        /// Accepts only a settled journal on the same version, re-verifies its baseline, and turns
        /// failed into idle with the error cleared.
        /// </summary>
        internal static void SeedExisting(Journal previous, string version, Action<Package> verify, Action<Journal> save) {
            if (!RepairJournal.CanRepair(previous.State, previous.Target, previous.TransactionId) || previous.Source.Version != version)
                throw new InvalidDataException("Existing journal must be settled before repair.");
            verify(previous.Source);
            if (previous.State == "failed") { Journal repaired = previous.Copy(); repaired.State = "idle"; repaired.LastError = null; save(repaired); }
        }
        void WriteSeed(Journal initial) {
            // A unique temporary name, so a leftover from an interrupted seed never collides.
            string next = JournalPath + ".seed-" + Guid.NewGuid().ToString("N");
            var access = new FileSecurity();
            // Owner Administrators, protected DACL granting full access only to SYSTEM and
            // Administrators, with no inherited entries.
            access.SetSecurityDescriptorSddlForm("O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)");
            try {
                // CreateNew with write-through and Flush(true) puts the whole seed on disk before
                // it is renamed into place.
                using (var target = new FileStream(next, FileMode.CreateNew, FileSystemRights.Write, FileShare.None, 4096, FileOptions.WriteThrough, access)) {
                    new DataContractJsonSerializer(typeof(Journal)).WriteObject(target, initial);
                    target.Flush(true);
                }
                // File.Move fails if a journal already exists, so a seed never overwrites one; the
                // finally removes the temporary file either way.
                File.Move(next, JournalPath);
            } finally { if (File.Exists(next)) File.Delete(next); }
        }
        public string InstalledVersion() {
            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = machine.OpenSubKey(@"Software\Bririvan\" + identity.DataName)) {
                if (key == null) return null;
                string value = key.GetValue("Version", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                string directory = key.GetValue("InstallDir", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                string channel = key.GetValue("Channel", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                // Returns null unless the version parses and the registered install directory and
                // channel match this host's.
                return Package.IsVersion(value) && string.Equals(directory, program, StringComparison.OrdinalIgnoreCase) && channel == identity.Channel ? value : null;
            }
        }
        public Manifest Fetch() { return feed.Read(); }
        /// <summary>
        /// The using only releases the stream; the call exists for the verification done inside
        /// VerifyInstaller.
        /// </summary>
        public void VerifyBaseline(Package package) { using (VerifyInstaller(package, Path.Combine(update, package.File))) { } }
        public void Stage(Package package) {
            package.Validate();
            string final = Path.Combine(update, package.File);
            // A verified final file is reused; one that fails verification is deleted and
            // downloaded again.
            if (File.Exists(final)) {
                try { using (VerifyInstaller(package, final)) return; }
                catch (InvalidDataException) { File.Delete(final); }
            }
            string partial = final + ".partial";
            if (File.Exists(partial)) File.Delete(partial);
            // The .partial file is removed on any failure, and only a verified download is moved
            // to its final name.
            try { feed.Download(package, partial); using (VerifyInstaller(package, partial)) { } File.Move(partial, final); } finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        public IDisposable TryDeviceLock() { return OpenDeviceLock(device); }
        public void RemoveObsoletePackages(Package baseline) { ProtectedPath.VerifyDirectory(update); RemoveObsoletePackages(update, baseline); }
        internal static void RemoveObsoletePackages(string directory, Package baseline) {
            baseline.Validate();
            foreach (string path in Directory.EnumerateFiles(directory)) {
                string fileName = Path.GetFileName(path);
                // Deletes staged installers other than the baseline, skipping reparse points.
                if (Package.IsStagedFileName(fileName) && !fileName.Equals(baseline.File, StringComparison.OrdinalIgnoreCase) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) File.Delete(path);
            }
        }
        internal static IDisposable OpenDeviceLock(string path) {
            try { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); }
            catch (IOException error) { if ((error.HResult & 0xffff) == 32) return null; throw; }
        }
        public void Install(Package package, string transactionId, bool rollback) {
            package.Validate(); string path = Path.Combine(update, package.File);
            string suffix = rollback ? "rollback" : "update", arguments = rollback ? "/S /MACHINEROLLBACK" : "/S /MACHINEUPDATE";
            // The verified installer stays open during the run, and File.OpenRead shares it for
            // reading only, so it cannot be rewritten while the job runs.
            using (var installer = VerifyInstaller(package, path))
            using (var launch = JobProcessGroup.Launch(path, arguments, @"Local\" + identity.Service + "-" + transactionId + "-" + suffix, true, true)) {
                // After ten minutes the job is killed with exit code 124; if it still has
                // processes ten seconds later the process state is treated as unsafe.
                if (!launch.Group.WaitForEmpty(TimeSpan.FromMinutes(10))) { launch.Group.TerminateAll(124); if (!launch.Group.WaitForEmpty(TimeSpan.FromSeconds(10))) throw new UnsafeProcessStateException("machine-installer-job-did-not-quiesce"); throw new IOException("Verified machine installer exceeded its time limit."); }
                uint code = JobProcessGroup.ExitCode(launch.ProcessHandle);
                // Exit code 22 becomes INSTALL_DEFERRED, which Step treats as a deferral while the
                // old version is still registered.
                if (code == 22) throw new ServiceError("INSTALL_DEFERRED", "Installer left source intact; backup name unavailable: " + program + ".previous");
                if (code != 0) throw new IOException("Verified machine installer failed.");
            }
        }
        public MaintenanceStatus Maintenance(Journal journal) {
            string installed = Path.Combine(service, identity.Service + ".exe"), replacement = installed + ".next";
            MaintenanceRecord record = null;
            if (File.Exists(maintenancePath)) {
                ProtectedPath.VerifyFile(maintenancePath);
                using (var snapshot = MaintenanceRecord.OpenSnapshot(maintenancePath)) record = MaintenanceRecord.ReadSnapshot(snapshot);
                // A record for another transaction or state is ignored only once it is terminal;
                // an unfinished one blocks this phase.
                if (record.TransactionId != journal.TransactionId || record.State != journal.State) {
                    if (!record.Terminal) throw new InvalidDataException("Unsettled maintenance belongs to another update phase.");
                    record = null;
                }
            }
            if (record == null) {
                // No replacement binary, or one identical to the installed binary, means there is
                // nothing to maintain.
                if (!File.Exists(replacement)) return MaintenanceStatus.Complete;
                ProtectedPath.VerifyFile(installed); ProtectedPath.VerifyFile(replacement); SignedImage.Verify(replacement, pin);
                string previous = Package.FileDigest(installed), candidate = Package.FileDigest(replacement);
                if (Package.SameHash(previous, candidate)) return MaintenanceStatus.Complete;
                record = new MaintenanceRecord { TransactionId = journal.TransactionId, State = journal.State, Previous = previous, Candidate = candidate, Phase = "pending" };
                // The pending record is written before maintenance is queued, so a restart picks
                // up the same candidate hash.
                JsonFiles.WriteAtomic(maintenancePath, record);
            }
            if (record.Phase == "restored") throw new IOException("Maintenance restored the previous service binary.");
            if (record.Phase == "applied") {
                // An applied record is trusted only if the installed binary now hashes to the
                // recorded candidate.
                if (!Package.SameHash(Package.FileDigest(installed), record.Candidate)) throw new InvalidDataException("Maintenance result does not match the recorded service hash.");
                return MaintenanceStatus.Complete;
            }
            if (record.Phase == "pending" && DateTime.UtcNow >= nextQueue) {
                nextQueue = DateTime.UtcNow.AddSeconds(15);
                // A queue failure is logged and reported as Delayed; the record stays pending for
                // a retry after 15 seconds.
                try { QueueMaintenance(); }
                catch (Exception error) { Report(journal.State, "IO_ERROR", error); return MaintenanceStatus.Delayed; }
            }
            // A record last written more than five minutes ago counts as Delayed, which
            // InstallOrResume records once as IO_ERROR.
            return DateTime.UtcNow - File.GetLastWriteTimeUtc(maintenancePath) > TimeSpan.FromMinutes(5) ? MaintenanceStatus.Delayed : MaintenanceStatus.Pending;
        }
        void QueueMaintenance() {
            string maintenance = Path.Combine(service, "Maintenance.exe"); ProtectedPath.VerifyFile(maintenance);
            // The maintenance tool is held open while its signature is checked and it is started,
            // with a 15 second limit on the queue request.
            using (var opened = File.OpenRead(maintenance)) {
                SignedImage.Verify(maintenance, pin);
                using (var process = Process.Start(new ProcessStartInfo(maintenance, "--queue") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = service })) {
                    if (!process.WaitForExit(15000)) { process.Kill(); throw new IOException("Maintenance queue timed out."); }
                    if (process.ExitCode != 0) throw new IOException("Maintenance queue rejected the request.");
                }
            }
        }
        public IHealthRun LaunchHealth(string version, Action beforeLaunch) {
            ProtectedPath.VerifyDirectory(program);
            ProtectedPath.VerifyFile(Path.Combine(program, identity.Product + ".exe"));
            ProtectedPath.VerifyFile(Path.Combine(program, "GatewayLogin.exe"));
            return SessionHealthRun.Launch(identity, program, version, pin, beforeLaunch);
        }
        public void Save(Journal journal) { JsonFiles.WriteAtomic(JournalPath, journal); }
        /// <summary>
        /// Logs the code, exception type and HResult as hex; only a deferral adds the backup
        /// directory name.
        /// </summary>
        public void Report(string state, string code, Exception error) { log.Append(state, code + "-" + error.GetType().Name + "-" + error.HResult.ToString("x8"), code == "INSTALL_DEFERRED" ? program + ".previous" : null); }
        /// <summary>
        /// Returns the verified stream still open, so the caller can keep the file locked; it is
        /// disposed here if any check fails.
        /// </summary>
        FileStream VerifyInstaller(Package package, string path) {
            ProtectedPath.VerifyFile(path);
            var stream = File.OpenRead(path);
            try { package.VerifyBytes(stream); VerifyInstallerIdentity(path, package.Version); return stream; }
            catch { stream.Dispose(); throw; }
        }
        void VerifyInstallerIdentity(string path, string version) {
            SignedImage.Verify(path, pin);
            var info = FileVersionInfo.GetVersionInfo(path);
            // Rejects an installer whose product name or numeric product version differs from what
            // is expected.
            if (!ArtifactVerifier.SameNumericVersion(info.ProductVersion, version) || info.ProductName != identity.Product) throw new InvalidDataException("Wrong machine installer product or version.");
        }
    }
}
