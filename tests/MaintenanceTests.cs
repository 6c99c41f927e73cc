/*
 * Exercises the maintenance assembly. MaintenanceEngine moves a service image from a previous hash
 * to a candidate hash and rolls back. StopCore is driven through injected query, wait, request and
 * terminate delegates. Other tests cover the sidecar and transaction journal readers, ACL checks
 * on protected files and the removal wait. A recording fake stands in for the system so that call
 * order and persisted phases can be asserted. Each test instance gets its own temp folder, which
 * the constructor creates and Dispose deletes.
 */
extern alias Maintenance;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.AccessControl;
using Maintenance::Bririvan.GatewayMachineMaintenance;
using Xunit;

public class MaintenanceTests : IDisposable {
    static readonly string Previous = new string('1', 64), Candidate = new string('2', 64);

    /// <summary>
    /// Logs each system call and each persisted phase in order. StartVerified dequeues its results,
    /// so a test must enqueue one result for every start it expects, or Dequeue throws.
    /// </summary>
    sealed class RecordingSystem : IMaintenanceSystem {
        internal string Active = Previous;
        internal readonly Queue<bool> Starts = new Queue<bool>();
        internal readonly List<string> Calls = new List<string>(), Phases = new List<string>();
        public string ActiveHash() { return Active; }
        public void CheckCandidate(string expected) { Calls.Add("check candidate"); }
        public void CheckPrevious(string expected) { Calls.Add("check previous"); }
        public void SavePrevious(string expected) { Calls.Add("save"); }
        public void InstallCandidate(string expected) { Calls.Add("install"); Active = expected; }
        public void RestorePrevious(string expected) { Calls.Add("restore"); Active = expected; }
        public void Stop(bool failedCandidate) { Calls.Add("stop " + failedCandidate); }
        public bool StartVerified() { Calls.Add("start"); return Starts.Dequeue(); }
        public void Persist(MaintenanceRecord record) { Phases.Add(record.Phase); }
    }

    static MaintenanceRecord Record(string phase) { return new MaintenanceRecord { Schema = 1, TransactionId = Guid.NewGuid().ToString("D"), State = "installing", Phase = phase, PreviousSha256 = Previous, CandidateSha256 = Candidate }; }

    [Fact]
    public void CandidateIsAppliedWhenItStarts() {
        var system = new RecordingSystem(); system.Starts.Enqueue(true);
        new MaintenanceEngine(system).Run(Record("pending"));
        // Pending with the previous image active runs: check candidate, save, a normal stop,
        // install, start. Switching is persisted before the change and applied after it.
        Assert.Equal(new[] { "check candidate", "save", "stop False", "install", "start" }, system.Calls);
        Assert.Equal(new[] { "switching", "applied" }, system.Phases);
    }

    [Fact]
    public void FailedCandidateStartRestoresThePrevious() {
        // The first start fails and the second succeeds, so the failed candidate is stopped as
        // failed, the previous image is restored and started again.
        var system = new RecordingSystem(); system.Starts.Enqueue(false); system.Starts.Enqueue(true);
        new MaintenanceEngine(system).Run(Record("pending"));
        Assert.Equal(new[] { "switching", "restoring", "restored" }, system.Phases);
        Assert.Equal(Previous, system.Active);
        Assert.Contains("stop True", system.Calls);
    }

    [Fact]
    public void InterruptedSwitchWithTheCandidateActiveRollsBack() {
        // A record left in switching while the candidate hash is active is rolled back. Only the
        // previous image is checked, and the candidate is never checked or installed.
        var system = new RecordingSystem { Active = Candidate }; system.Starts.Enqueue(true);
        new MaintenanceEngine(system).Run(Record("switching"));
        Assert.Equal(new[] { "check previous", "stop True", "restore", "start" }, system.Calls);
        Assert.Equal(new[] { "restoring", "restored" }, system.Phases);
    }

    [Fact]
    public void RestoreWhoseStartFailsStaysRestoring() {
        // One failing start is queued. Run throws IOException and the record keeps its restoring
        // phase.
        var system = new RecordingSystem(); system.Starts.Enqueue(false);
        var record = Record("restoring");
        Assert.Throws<IOException>(() => new MaintenanceEngine(system).Run(record));
        Assert.Equal("restoring", record.Phase);
        Assert.Equal(new[] { "start" }, system.Calls);
    }

    [Fact]
    public void ImageMatchingNeitherHashIsRefused() {
        // An active hash matching neither Previous nor Candidate makes Run throw before it calls
        // the system at all.
        var system = new RecordingSystem { Active = new string('3', 64) };
        Assert.Throws<InvalidDataException>(() => new MaintenanceEngine(system).Run(Record("pending")));
        Assert.Empty(system.Calls);
    }

    const uint Stopped = 1, StartPending = 2, StopPending = 3, Running = 4;
    static WindowsService.Status State(uint state, uint controls = 1) { return new WindowsService.Status { State = state, ControlsAccepted = controls, ProcessId = 40 }; }

    /// <summary>
    /// Feeds StopCore queued query and wait results and records requests, waits (with the state
    /// passed to wait) and terminations in order. Each array must hold enough results for the path
    /// taken, or Dequeue throws.
    /// </summary>
    static List<string> Stop(bool failedCandidate, uint[] queries, uint[] waits, int stopError = 0) {
        var calls = new List<string>(); var queried = new Queue<uint>(queries); var waited = new Queue<uint>(waits);
        WindowsService.StopCore(failedCandidate, () => State(queried.Dequeue(), 0), wait => { calls.Add("wait " + wait); return State(waited.Dequeue()); },
            () => { calls.Add("request"); return stopError; }, state => calls.Add("terminate"));
        return calls;
    }

    [Fact]
    public void StopRequestsAPreviousVersionAndEndsAFailedCandidate() {
        // A running previous version is asked to stop and then waited on with 3. A failed
        // candidate, running or start-pending, is terminated instead. A start-pending previous
        // version is first waited on with 2, then asked to stop; if it is still start-pending
        // after that wait, IOException follows.
        Assert.Equal(new[] { "request", "wait 3" }, Stop(false, new[] { Running, Stopped }, new[] { Stopped }));
        Assert.Equal(new[] { "terminate", "wait 3" }, Stop(true, new[] { Running, Stopped }, new[] { Stopped }));
        Assert.Equal(new[] { "terminate", "wait 3" }, Stop(true, new[] { StartPending, Stopped }, new[] { Stopped }));
        Assert.Equal(new[] { "wait 2", "request", "wait 3" }, Stop(false, new[] { StartPending, Stopped }, new[] { Running, Stopped }));
        Assert.Throws<IOException>(() => Stop(false, new[] { StartPending }, new[] { StartPending }));
    }

    [Fact]
    public void RefusedStopEndsOnlyACandidateAndAStuckPreviousThrows() {
        var calls = new List<string>(); var queried = new Queue<uint>(new[] { Running, Running, Stopped });
        // For a candidate whose request delegate returns 1061, with queries Running, Running,
        // Stopped, exactly one termination is recorded.
        WindowsService.StopCore(true, () => State(queried.Dequeue()), wait => State(Stopped), () => 1061, state => calls.Add("terminate"));
        Assert.Equal(new[] { "terminate" }, calls);
        // For a previous version, request error 5 surfaces as Win32Exception. A service still
        // stop-pending after the wait gives IOException with the message checked below.
        Assert.Throws<Win32Exception>(() => Stop(false, new[] { Running }, new uint[0], 5));
        var stuck = Assert.Throws<IOException>(() => Stop(false, new[] { Running, StopPending }, new[] { StopPending }));
        Assert.Equal("SCM did not report the service stopped.", stuck.Message);
    }

    readonly string folder = Path.Combine(Path.GetTempPath(), "maintenance-" + Guid.NewGuid().ToString("N"));
    readonly string transaction, sidecar;
    readonly string id = Guid.NewGuid().ToString("D");
    public MaintenanceTests() { Directory.CreateDirectory(folder); transaction = Path.Combine(folder, "transaction.json"); sidecar = Path.Combine(folder, "service-maintenance.json"); }
    public void Dispose() { Directory.Delete(folder, true); }

    /// <summary>
    /// Builds the six-member sidecar JSON by hand. The parameters vary the phase, previous hash and
    /// schema, or append extra members.
    /// </summary>
    string Sidecar(string phase = "pending", string previous = null, string extra = "", int schema = 1) {
        return "{\"schema\":" + schema + ",\"transactionId\":\"" + id + "\",\"state\":\"installing\",\"phase\":\"" + phase + "\",\"previousSha256\":\"" + (previous ?? Previous) + "\",\"candidateSha256\":\"" + Candidate + "\"" + extra + "}";
    }

    [Fact]
    public void SidecarNeedsExactlySixValidMembers() {
        File.WriteAllText(sidecar, Sidecar());
        Assert.Equal(Candidate, Journal.ReadSidecar(sidecar).CandidateSha256);
        foreach (string text in new[] { Sidecar(extra: ",\"more\":1"), Sidecar(schema: 2), Sidecar(previous: Candidate) }) {
            File.WriteAllText(sidecar, text);
            Assert.Throws<InvalidDataException>(() => Journal.ReadSidecar(sidecar));
        }
        Assert.Null(Journal.ReadSidecar(Path.Combine(folder, "missing.json")));
    }

    [Fact]
    public void PendingRecordMustMatchTheActiveTransaction() {
        File.WriteAllText(sidecar, Sidecar());
        File.WriteAllText(transaction, "{\"schema\":1,\"state\":\"installing\",\"transactionId\":\"" + id + "\"}");
        Assert.Equal("pending", Journal.ReadPending(transaction, sidecar).Phase);
        File.WriteAllText(transaction, "{\"schema\":1,\"state\":\"installing\",\"transactionId\":\"" + Guid.NewGuid().ToString("D") + "\"}");
        Assert.Throws<InvalidDataException>(() => Journal.ReadPending(transaction, sidecar));
        File.WriteAllText(sidecar, Sidecar("applied"));
        Assert.Null(Journal.ReadPending(transaction, sidecar));
    }

    static void Verify(string sddl, bool ancestor) { ProtectedFiles.VerifyAcl(new RawSecurityDescriptor(sddl), ancestor, "item"); }

    [Fact]
    public void ProtectedAclAllowsOnlyTrustedWriters() {
        Verify("O:SYD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;0x1200a9;;;BU)", false);
        Assert.Throws<InvalidDataException>(() => Verify("O:BUD:P(A;;FA;;;SY)", false));
        Assert.Throws<InvalidDataException>(() => Verify("O:BAD:P(A;;0x2;;;BU)", false));
        Verify("O:BAD:P(A;;0x2;;;BU)", true);
        Assert.Throws<InvalidDataException>(() => Verify("O:BAD:P(A;OICIIO;GW;;;BU)", false));
        Verify("O:BAD:P(A;OICIIO;GW;;;BU)", true);
        Verify("O:BAD:(D;;SD;;;WD)(A;;SD;;;BU)", false);
        Assert.Throws<InvalidDataException>(() => Verify("O:BAD:(A;;SD;;;BU)(D;;SD;;;WD)", false));
    }

    [Fact]
    public void RemovalWaitsUntilSettledOrGivesUp() {
        int tries = 0;
        RecoveryTask.WaitForRemoval(() => ++tries == 3, () => true);
        Assert.Equal(3, tries);
        Assert.Throws<IOException>(() => RecoveryTask.WaitForRemoval(() => false, () => false));
    }

    [Fact]
    public void MainTakesOneKnownCommand() {
        Assert.Equal(2, Program.Main(new string[0]));
        Assert.Equal(2, Program.Main(new[] { "--repair" }));
    }
}
