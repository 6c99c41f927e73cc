/*
 * Tests the update service through a fake host. Transactions moves from checking a feed through
 * downloading and installing to awaiting a health confirmation from a client process, or rolls
 * back. Other tests cover request answering, journal files shared with setup and maintenance,
 * signed feed manifests, package checks, seeding and cleanup. Host keeps every saved journal, so
 * each assertion reads the latest one through Last, and Health lets a test choose which client id
 * is accepted. Each instance starts a sleep child wrapped as a ClientProcess with a fixed SID,
 * plus a temp folder, and Dispose tears both down.
 */
extern alias Service;
extern alias Setup;
extern alias Maintenance;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using Service::Bririvan.GatewayMachineService;
using Xunit;
using JsonFiles = Service::Bririvan.GatewayUpdateGuardian.JsonFiles;
using MaintenanceJournal = Maintenance::Bririvan.GatewayMachineMaintenance.Journal;

public class ServiceTests : IDisposable {
    /// <summary>
    /// Host succeeds by default. StageError or InstallError makes Stage or a non-rollback Install
    /// throw, while a rollback Install always succeeds. A successful Install updates Installed.
    /// LaunchHealth runs the callback before it creates the Health run.
    /// </summary>
    sealed class Host : IUpdateHost {
        internal string Installed = "1.0.0";
        internal Manifest Offer;
        internal Exception StageError, InstallError;
        internal readonly List<Journal> Saved = new List<Journal>();
        internal Health Run;
        public string InstalledVersion() { return Installed; }
        public Manifest Fetch() { return Offer; }
        public void VerifyBaseline(Package package) { }
        public void Stage(Package package) { if (StageError != null) throw StageError; }
        public IDisposable TryDeviceLock() { return new MemoryStream(); }
        public void RemoveObsoletePackages(Package baseline) { }
        public void Install(Package package, string transactionId, bool rollback) { if (!rollback && InstallError != null) throw InstallError; Installed = package.Version; }
        public MaintenanceStatus Maintenance(Journal journal) { return MaintenanceStatus.Complete; }
        public IHealthRun LaunchHealth(string version, Action beforeLaunch) { beforeLaunch(); return Run = new Health(); }
        public void Save(Journal journal) { Saved.Add(journal); }
        public void Report(string state, string code, Exception error) { }
        internal Journal Last { get { return Saved[Saved.Count - 1]; } }
    }

    /// <summary>
    /// Accepts only the client whose id equals Accepted, which is 0 until a test sets it. Alive
    /// turns false once the run is disposed.
    /// </summary>
    sealed class Health : IHealthRun {
        internal uint Accepted;
        internal bool Kept, Closed;
        public bool Alive { get { return !Closed; } }
        public bool Accepts(ClientProcess client) { return client.Id == Accepted; }
        public void KeepProcesses() { Kept = true; }
        public void Dispose() { Closed = true; }
    }

    /// <summary>
    /// A live child process for ClientProcess to wrap. It needs sleep on the path, and Dispose
    /// kills it.
    /// </summary>
    readonly Process child = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
    readonly ClientProcess client;
    readonly string folder = Path.Combine(Path.GetTempPath(), "service-" + Guid.NewGuid().ToString("N"));

    public ServiceTests() { client = new ClientProcess(Process.GetProcessById(child.Id), "S-1-5-21-1-2-3-1001"); Directory.CreateDirectory(folder); }
    public void Dispose() { client.Dispose(); child.Kill(); child.Dispose(); Directory.Delete(folder, true); }

    static Package Installer(string version) { return new Package { Version = version, File = Package.FileName(version), Size = 10, Hash = new string('a', 64) }; }
    static Journal Seeded() { return new Journal { Source = Installer("1.0.0") }; }
    static Manifest Offer(long sequence, string version) { return new Manifest { Sequence = sequence, Package = Installer(version) }; }
    /// <summary>
    /// Sends raw request JSON through UpdateService.Answer as the test client and parses the reply
    /// into a dictionary.
    /// </summary>
    Dictionary<string, object> Ask(Transactions transactions, string request) {
        var json = new JavaScriptSerializer();
        return json.Deserialize<Dictionary<string, object>>(UpdateService.Answer(transactions, request, client));
    }
    static void Steps(Transactions transactions, int count) { for (int i = 0; i < count; i++) transactions.Step(); }

    [Fact]
    public void UpdateRunsFromCheckThroughConfirmedHealthToIdle() {
        var host = new Host { Offer = Offer(5, "1.1.0") };
        var transactions = new Transactions(host, Seeded());
        Assert.Equal("checking", Ask(transactions, "{\"op\":\"Check\"}")["state"]);
        Steps(transactions, 5);
        string id = host.Last.TransactionId;
        Assert.Equal("awaitingHealth", host.Last.State);
        Assert.True(host.Last.HealthLaunchRecorded);
        host.Run.Accepted = client.Id;
        string nonce = (string)Ask(transactions, "{\"op\":\"Status\"}")["healthNonce"];
        var confirmed = Ask(transactions, "{\"op\":\"ConfirmHealth\",\"transactionId\":\"" + id + "\",\"version\":\"1.1.0\",\"nonce\":\"" + nonce + "\"}");
        Assert.Equal("idle", confirmed["state"]);
        Assert.Equal("1.1.0", host.Last.Source.Version);
        Assert.Null(host.Last.TransactionId);
        Assert.Equal(5, host.Last.HighestSequence);
        Assert.True(host.Last.CleanupPending && host.Run.Kept && host.Run.Closed);
        // A manifest whose sequence is not past the highest seen is no update, whatever it offers;
        // the finished transaction's packages are cleaned up meanwhile.
        host.Offer = Offer(5, "1.2.0");
        Ask(transactions, "{\"op\":\"Check\"}");
        transactions.Step();
        Assert.True(host.Last.State == "idle" && host.Last.TransactionId == null && !host.Last.CleanupPending);
    }

    [Fact]
    public void ConfirmationOfAnotherTransactionOrNonceIsRefused() {
        var host = new Host { Offer = Offer(1, "1.1.0") };
        var transactions = new Transactions(host, Seeded());
        Ask(transactions, "{\"op\":\"Check\"}");
        Steps(transactions, 5);
        host.Run.Accepted = client.Id;
        Assert.True(Ask(transactions, "{\"op\":\"Status\"}").ContainsKey("healthNonce"));
        string confirm = "{\"op\":\"ConfirmHealth\",\"transactionId\":\"{0}\",\"version\":\"1.1.0\",\"nonce\":\"" + new string('0', 64) + "\"}";
        Assert.Equal("STALE_TRANSACTION", Ask(transactions, confirm.Replace("{0}", Guid.NewGuid().ToString("D")))["error"]);
        Assert.Equal("HEALTH_REJECTED", Ask(transactions, confirm.Replace("{0}", host.Last.TransactionId))["error"]);
        Assert.Equal("awaitingHealth", host.Last.State);
    }

    [Fact]
    public void FailedInstallRollsBackToTheSource() {
        var host = new Host { Offer = Offer(1, "1.1.0"), InstallError = new IOException("installer failed") };
        var transactions = new Transactions(host, Seeded());
        Ask(transactions, "{\"op\":\"Check\"}");
        // The fourth step hits the failing install and leaves rollingBack. The fifth rolls back to
        // 1.0.0 as idle, records IO_ERROR for the IOException and clears Target.
        Steps(transactions, 4);
        Assert.Equal("rollingBack", host.Last.State);
        transactions.Step();
        Assert.Equal("idle", host.Last.State);
        Assert.Equal("IO_ERROR", host.Last.LastError);
        Assert.Equal("1.0.0", host.Last.Source.Version);
        Assert.Null(host.Last.Target);
    }

    [Fact]
    public void DeferredInstallKeepsItsTargetAndRetriesAfterItsDelay() {
        // The clock is injected so the retry delay can be crossed. A Check 14 minutes after the
        // deferral stays idle, and one at 16 minutes starts checking. The next step downloads the
        // remembered 1.1.0 target and clears DeferredTarget.
        DateTime now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var host = new Host { Offer = Offer(3, "1.1.0"), InstallError = new ServiceError("INSTALL_DEFERRED") };
        var transactions = new Transactions(host, Seeded(), () => now);
        Ask(transactions, "{\"op\":\"Check\"}");
        Steps(transactions, 4);
        Assert.Equal("idle", host.Last.State);
        Assert.Equal("INSTALL_DEFERRED", host.Last.LastError);
        Assert.Equal("1.1.0", host.Last.DeferredTarget.Version);
        now = now.AddMinutes(14);
        Assert.Equal("idle", Ask(transactions, "{\"op\":\"Check\"}")["state"]);
        now = now.AddMinutes(2);
        Assert.Equal("checking", Ask(transactions, "{\"op\":\"Check\"}")["state"]);
        transactions.Step();
        Assert.Equal("downloading", host.Last.State);
        Assert.Equal("1.1.0", host.Last.Target.Version);
        Assert.Null(host.Last.DeferredTarget);
    }

    [Fact]
    public void OnlyATransientDownloadFailureIsRetriedWithItsTransaction() {
        // An IOException while staging leaves failed with a retryable download under the same
        // transaction, and Check resumes downloading under that id. An InvalidDataException
        // instead ends as VERIFY_FAILED with target and transaction cleared. A journal failed with
        // ROLLBACK_FAILED is not retryable, and Check leaves it failed.
        var host = new Host { Offer = Offer(1, "1.1.0"), StageError = new IOException("connection lost") };
        var transactions = new Transactions(host, Seeded());
        Ask(transactions, "{\"op\":\"Check\"}");
        Steps(transactions, 2);
        string id = host.Last.TransactionId;
        Assert.True(host.Last.State == "failed" && host.Last.CanRetryDownload && id != null);
        Ask(transactions, "{\"op\":\"Check\"}");
        Assert.Equal("downloading", host.Last.State);
        Assert.Equal(id, host.Last.TransactionId);
        host.StageError = new InvalidDataException("bad package");
        transactions.Step();
        Assert.True(host.Last.State == "failed" && host.Last.Target == null && host.Last.TransactionId == null && !host.Last.CanRetryDownload);
        Assert.Equal("VERIFY_FAILED", host.Last.LastError);
        var rollbackFailed = new Journal { State = "failed", LastError = "ROLLBACK_FAILED", Source = Installer("1.0.0"), Target = Installer("1.1.0"), TransactionId = id };
        Assert.False(rollbackFailed.CanRetryDownload);
        Assert.Equal("failed", ((Dictionary<string, object>)new Transactions(new Host(), rollbackFailed).Handle(new Request { Op = "Check" }, client))["state"]);
    }

    [Fact]
    public void JournalWrittenByTheServiceIsReadBySetupAndMaintenance() {
        string transaction = Path.Combine(folder, "transaction.json"), sidecar = Path.Combine(folder, "service-maintenance.json");
        JsonFiles.WriteAtomic(transaction, Seeded());
        var settled = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(transaction));
        Assert.Equal(1, settled["schema"]);
        Assert.True(Setup::MachineSetup.CanRepair(settled));
        var installing = Seeded(); installing.State = "installing"; installing.TransactionId = Guid.NewGuid().ToString("D"); installing.Target = Installer("1.1.0");
        JsonFiles.WriteAtomic(transaction, installing);
        var active = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(transaction));
        Assert.False(Setup::MachineSetup.CanRepair(active));
        var target = (Dictionary<string, object>)active["target"];
        // JavaScriptSerializer yields int for small numbers, so the boxed 10 compares equal to the
        // deserialized size.
        Assert.Equal(new object[] { "1.1.0", Package.FileName("1.1.0"), 10, new string('a', 64) }, new[] { target["version"], target["file"], target["size"], target["sha256"] });
        JsonFiles.WriteAtomic(sidecar, new MaintenanceRecord { TransactionId = installing.TransactionId, State = "installing", Phase = "pending", Previous = new string('1', 64), Candidate = new string('2', 64) });
        var pending = MaintenanceJournal.ReadPending(transaction, sidecar);
        Assert.Equal(new[] { "pending", new string('1', 64), new string('2', 64) }, new[] { pending.Phase, pending.PreviousSha256, pending.CandidateSha256 });
        pending.Phase = "applied";
        // Maintenance's own serializer, as Journal.Write uses it before its Windows-only move.
        using (var stream = File.Create(sidecar)) new DataContractJsonSerializer(pending.GetType()).WriteObject(stream, pending);
        using (var snapshot = MaintenanceRecord.OpenSnapshot(sidecar)) Assert.True(MaintenanceRecord.ReadSnapshot(snapshot).Terminal);
        Assert.Equal("installing", Journal.Load(transaction).State);
    }

    /// <summary>
    /// The sequence is fixed at 7. The package element is spliced in as raw text, so an empty
    /// string gives a manifest with no package.
    /// </summary>
    static byte[] Manifest(string channel, string package) {
        return Encoding.UTF8.GetBytes("<manifest><sequence>7</sequence><channel>" + channel + "</channel>" + package + "</manifest>");
    }

    [Fact]
    public void FeedManifestIsAcceptedOnlyWhenSignedForItsChannel() {
        string package = "<package><version>1.2.3</version><file>" + Package.FileName("1.2.3") + "</file><size>42</size><sha256>" + new string('b', 64) + "</sha256></package>";
        // A fresh 2048-bit RSA key signs with SHA-256 and PKCS#1 v1.5 padding, and Verify gets
        // only the public key XML. A signed stable manifest is read, and one without a package
        // gives null. Changing one byte after signing throws CryptographicException. Asking for
        // another channel throws InvalidDataException. Truncated XML throws XmlException despite a
        // valid signature.
        using (var key = new RSACryptoServiceProvider(2048)) {
            Func<byte[], byte[]> sign = bytes => key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string keyXml = key.ToXmlString(false);
            byte[] stable = Manifest("stable", package);
            Manifest read = FeedClient.Verify(stable, sign(stable), "stable", keyXml);
            Assert.Equal(7, read.Sequence);
            Assert.Equal(42, read.Package.Size);
            byte[] empty = Manifest("stable", "");
            Assert.Null(FeedClient.Verify(empty, sign(empty), "stable", keyXml));
            byte[] tampered = (byte[])stable.Clone(); byte[] signature = sign(stable); tampered[Array.IndexOf(tampered, (byte)'4')] = (byte)'9';
            Assert.Throws<CryptographicException>(() => FeedClient.Verify(tampered, signature, "stable", keyXml));
            Assert.Throws<InvalidDataException>(() => FeedClient.Verify(stable, sign(stable), "qa", keyXml));
            byte[] broken = Encoding.UTF8.GetBytes("<manifest><sequence>7</sequence>");
            Assert.Throws<XmlException>(() => FeedClient.Verify(broken, sign(broken), "stable", keyXml));
        }
    }

    [Fact]
    public void PackageBytesMustMatchSizeAndHash() {
        byte[] bytes = Encoding.ASCII.GetBytes("installer");
        // Size and digest come from the same bytes. "installed" has the same length but fails the
        // hash, "installer!" fails on its tenth byte, and a file name other than FileName's fails
        // Validate.
        var package = new Package { Version = "2.0.1", File = Package.FileName("2.0.1"), Size = bytes.Length, Hash = Package.Digest(new MemoryStream(bytes)) };
        package.VerifyBytes(new MemoryStream(bytes));
        Assert.Throws<InvalidDataException>(() => package.VerifyBytes(new MemoryStream(Encoding.ASCII.GetBytes("installed"))));
        Assert.Throws<InvalidDataException>(() => package.VerifyBytes(new MemoryStream(Encoding.ASCII.GetBytes("installer!"))));
        package.File = "setup.exe";
        Assert.Throws<InvalidDataException>(() => package.Validate());
    }

    [Fact]
    public void SeedRepairsOnlyASettledJournalOfTheRegisteredVersion() {
        var verified = new List<Package>(); var saved = new List<Journal>();
        var failed = Seeded(); failed.State = "failed"; failed.LastError = "VERIFY_FAILED";
        // A failed but settled journal of the registered version is saved back as idle without its
        // error. An already idle one is verified but not saved again: two calls give two
        // verifications and one save. A version mismatch, or a journal holding a target and a
        // transaction, throws.
        WindowsHost.SeedExisting(failed, "1.0.0", verified.Add, saved.Add);
        Assert.Equal("idle", saved[0].State);
        Assert.Null(saved[0].LastError);
        WindowsHost.SeedExisting(Seeded(), "1.0.0", verified.Add, saved.Add);
        Assert.Equal(2, verified.Count);
        Assert.Single(saved);
        Assert.Throws<InvalidDataException>(() => WindowsHost.SeedExisting(Seeded(), "1.0.1", verified.Add, saved.Add));
        var busy = Seeded(); busy.Target = Installer("1.1.0"); busy.TransactionId = Guid.NewGuid().ToString("D");
        Assert.Throws<InvalidDataException>(() => WindowsHost.SeedExisting(busy, "1.0.0", verified.Add, saved.Add));
    }

    [Fact]
    public void CleanupRemovesOnlyOtherStagedInstallers() {
        // Only the 0.9.0 installer is deleted. The baseline's own installer and a file not named
        // like a package stay.
        foreach (string name in new[] { Package.FileName("1.0.0"), Package.FileName("0.9.0"), "notes.txt" }) File.WriteAllText(Path.Combine(folder, name), "x");
        WindowsHost.RemoveObsoletePackages(folder, new Package { Version = "1.0.0", File = Package.FileName("1.0.0"), Size = 1, Hash = new string('c', 64) });
        Assert.Equal(new[] { Package.FileName("1.0.0"), "notes.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
    }

    [Fact]
    public void SeedStopsAtTheFirstWindowsCheckAndOtherArgumentsAreRefused() {
        MethodInfo main = typeof(UpdateService).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        // --seed with a version returns 1 here, and --seed with no version is refused with 2.
        Assert.Equal(1, main.Invoke(null, new object[] { new[] { "--seed", "1.2.3" } }));
        Assert.Equal(2, main.Invoke(null, new object[] { new[] { "--seed" } }));
    }
}
