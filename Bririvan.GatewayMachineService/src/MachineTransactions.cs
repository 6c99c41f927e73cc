/*
 * Drives one machine-wide update as a state machine whose journal is persisted through host.Save
 * before the in-memory copy is replaced, so a restarted service resumes from the last saved state.
 * Step advances one state per call (checking, downloading, waitingIdle, installing,
 * awaitingHealth, rollingBack) and turns any thrown error into a code that picks rollback, failure
 * or a timed deferral. Handle serves client requests under the same gate: Check re-arms an idle,
 * deferred or failed journal, Status may issue a one-time health nonce, and ConfirmHealth redeems
 * that nonce to settle the update. The device lock is taken in waitingIdle and released once an
 * install or rollback completes, is deferred, or ends in failed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Threading;

namespace Bririvan.GatewayMachineService {
    /// <summary>
    /// Binds a health nonce to one exact client process: id, start time, session and SID must all
    /// match, so a recycled process id with a different start time is rejected.
    /// </summary>
    [DataContract]
    sealed class Confirmation {
        [DataMember(Name = "transactionId")] internal string TransactionId;
        [DataMember(Name = "version")] internal string Version;
        [DataMember(Name = "nonce")] internal string Nonce;
        [DataMember(Name = "processId")] internal uint ProcessId;
        [DataMember(Name = "started")] internal long Started;
        [DataMember(Name = "session")] internal uint Session;
        [DataMember(Name = "sid")] internal string Sid;
        internal bool SameClient(ClientProcess client) { return ProcessId == client.Id && Started == client.Started && Session == client.Session && Sid == client.Sid; }
        /// <summary>
        /// Adds the transaction, version and nonce checks on top of the process identity; the nonce
        /// is compared through Package.SameHash rather than plain string equality.
        /// </summary>
        internal bool Matches(Request request, ClientProcess client) { return SameClient(client) && TransactionId == request.TransactionId && Version == request.Version && Package.SameHash(Nonce, request.Nonce); }
    }

    sealed class Transactions : IDisposable {
        /// <summary>
        /// Serves both as the length of the health window and as the maximum age a client process
        /// may have when a challenge is issued.
        /// </summary>
        static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Wait before Check may retry an install that ended with INSTALL_DEFERRED.
        /// </summary>
        static readonly TimeSpan DeferredRetryDelay = TimeSpan.FromMinutes(15);
        readonly IUpdateHost host;
        readonly Func<DateTime> utcNow;
        /// <summary>
        /// Guards the journal and all health fields; Step drops it around long host calls so Handle
        /// is not blocked during downloads or installs.
        /// </summary>
        readonly object gate = new object();
        Journal journal;
        IDisposable deviceLock;
        /// <summary>
        /// Written by AcquireDevice outside the gate and read by Snapshot inside it.
        /// </summary>
        volatile bool deviceBusy;
        IHealthRun health;
        ClientProcess healthClient;
        /// <summary>
        /// At most one challenge per health run; CloseHealth clears it together with the run and
        /// the retained client.
        /// </summary>
        Confirmation challenge;
        Stopwatch healthClock;
        /// <summary>
        /// Starts at HealthTimeout when the health launch is recorded and is shortened when a
        /// challenge is issued.
        /// </summary>
        TimeSpan healthDeadline;
        DateTime nextCleanup;

        internal Transactions(IUpdateHost host, Journal journal, Func<DateTime> utcNow = null) {
            this.host = host; this.journal = journal; this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        }
        internal object Handle(Request request, ClientProcess client) {
            lock (gate) {
                if (request.Op == "ConfirmHealth") Confirm(request, client);
                if (request.Op == "Check") {
                    // An idle journal whose DeferredRetryAt was never set holds the default
                    // DateTime, which is always in the past, so a plain Check starts a new check
                    // at once; after a deferral it waits until the stored retry time.
                    bool pendingRetry = journal.State == "idle" && utcNow() >= journal.DeferredRetryAt;
                    // A failed journal is retried only when it has no target left or the journal
                    // says its download can be resumed.
                    bool failedRetry = journal.State == "failed" && (journal.Target == null || journal.CanRetryDownload);
                    if (pendingRetry || failedRetry) {
                        Journal next = journal.Copy();
                        next.State = journal.CanRetryDownload ? "downloading" : "checking";
                        next.LastError = null;
                        Save(next);
                    }
                }
                // Only Status requests may receive the health nonce; Check and ConfirmHealth get
                // the plain snapshot.
                return Snapshot(client, request.Op == "Status");
            }
        }
        internal void Step() {
            // Cleanup and the journal read happen under the gate, the state work then runs on this
            // copy without it.
            Journal current; lock (gate) { CleanFinishedTransaction(); current = journal; }
            try {
                switch (current.State) {
                    case "checking":
                        // Refuses to look for updates if the registered version no longer equals
                        // the recorded rollback baseline.
                        if (host.InstalledVersion() != current.Source.Version) throw new InvalidDataException("Installed version differs from the rollback baseline.");
                        Manifest next = host.Fetch();
                        if (next == null) { Finish(current, null); break; }
                        Package deferred = current.DeferredTarget;
                        // A manifest repeating the deferred package exactly (same sequence,
                        // version, size and hash) is installed again even though it is not newer;
                        // e.g. sequence 7 deferred, feed still at 7, so the retry proceeds.
                        bool sameDeferred = deferred != null && next.Sequence == current.HighestSequence && next.Package.Version == deferred.Version && next.Package.Size == deferred.Size && Package.SameHash(next.Package.Hash, deferred.Hash);
                        // Nothing newer: settles to idle, keeping INSTALL_DEFERRED as the error
                        // while a deferred package is still held.
                        if (!sameDeferred && !next.IsNewer(current.Source.Version, current.HighestSequence)) { Finish(current, deferred == null ? null : "INSTALL_DEFERRED"); break; }
                        Journal begin = current.Copy();
                        begin.State = "downloading"; begin.TransactionId = Guid.NewGuid().ToString("D"); begin.Target = next.Package;
                        begin.DeferredTarget = null;
                        // Resetting to the default DateTime makes a later idle Check due
                        // immediately.
                        begin.DeferredRetryAt = new DateTime();
                        begin.HighestSequence = next.Sequence; Save(begin);
                        break;
                    case "downloading":
                        host.VerifyBaseline(current.Source); host.Stage(current.Target); Move(current, "waitingIdle", null); break;
                    case "waitingIdle":
                        if (!AcquireDevice()) break;
                        Move(current, "installing", null); break;
                    case "installing": case "rollingBack": InstallOrResume(current); break;
                    case "awaitingHealth":
                        // Re-checks under the gate because a ConfirmHealth may have replaced the
                        // journal since the copy was taken.
                        lock (gate) if (journal == current) PollHealth(current);
                        break;
                }
            } catch (Exception error) { lock (gate) {
                // Errors from a transaction that was already finished or replaced while Step ran
                // outside the gate are dropped.
                if (current.TransactionId != journal.TransactionId || journal.State == "idle") return;
                // Parsing, hashing and argument errors become VERIFY_FAILED, service errors keep
                // their own code, and everything else is IO_ERROR.
                string code = error is ServiceError ? ((ServiceError)error).Code : error is InvalidDataException || error is CryptographicException || error is FormatException || error is OverflowException || error is ArgumentException || error is System.Xml.XmlException ? "VERIFY_FAILED" : "IO_ERROR";
                host.Report(journal.State, code, error);
                // A deferral is accepted only while the old version is still registered; otherwise
                // it falls through to rollback.
                if (code == "INSTALL_DEFERRED" && (journal.State == "installing" || journal.State == "rollingBack") && host.InstalledVersion() == journal.Source.Version) {
                    Journal deferred = journal.Copy();
                    deferred.DeferredTarget = deferred.Target;
                    deferred.DeferredRetryAt = utcNow().Add(DeferredRetryDelay);
                    Finish(deferred, code); ReleaseDevice(); return;
                }
                // An error after the installer may have run starts a rollback, and a failing
                // rollback ends in failed with ROLLBACK_FAILED.
                if (journal.State == "installing" || journal.State == "awaitingHealth") RollBack(journal, code);
                else if (journal.State == "rollingBack") Move(journal, "failed", "ROLLBACK_FAILED");
                else {
                    Journal failed = journal.Copy();
                    failed.State = "failed"; failed.LastError = code;
                    // Transient download failures keep the target and transaction id so a later
                    // Check resumes the same download; other failures drop both.
                    if (journal.State != "downloading" || !IsRetryableDownload(error)) {
                        failed.Target = null; failed.TransactionId = null;
                    }
                    Save(failed);
                }
                // Only a failed journal releases the device; a rollback keeps the lock to restore
                // the old version.
                if (journal.State == "failed") ReleaseDevice();
            } }
        }
        /// <summary>
        /// Treats I/O errors and transport-level web failures as retryable; HTTP-level errors and
        /// every other status are not.
        /// </summary>
        static bool IsRetryableDownload(Exception error) {
            if (error is IOException) return true;
            System.Net.WebException web = error as System.Net.WebException;
            if (web == null) return false;
            // Disposes the response attached to the web exception, which may be null, whatever the
            // status.
            using (web.Response) {
                switch (web.Status) {
                    case System.Net.WebExceptionStatus.NameResolutionFailure:
                    case System.Net.WebExceptionStatus.ConnectFailure:
                    case System.Net.WebExceptionStatus.ReceiveFailure:
                    case System.Net.WebExceptionStatus.SendFailure:
                    case System.Net.WebExceptionStatus.ConnectionClosed:
                    case System.Net.WebExceptionStatus.KeepAliveFailure:
                    case System.Net.WebExceptionStatus.Timeout:
                    case System.Net.WebExceptionStatus.ProxyNameResolutionFailure: return true;
                    default: return false;
                }
            }
        }
        /// <summary>
        /// InstallerComplete is saved right after a successful installer run, so a restart in this
        /// state skips the installer and resumes at service maintenance.
        /// </summary>
        void InstallOrResume(Journal current) {
            if (!AcquireDevice()) return;
            bool restoring = current.State == "rollingBack";
            Package expected = restoring ? current.Source : current.Target;
            if (!current.InstallerComplete) {
                // A forward install re-verifies the staged baseline first, so a rollback package
                // is known to exist before anything is replaced.
                if (!restoring) host.VerifyBaseline(current.Source);
                host.Install(expected, current.TransactionId, restoring);
                if (host.InstalledVersion() != expected.Version) throw new InvalidDataException("Installer did not register the expected version.");
                current = current.Copy(); current.InstallerComplete = true; Save(current);
            }
            // Service binary maintenance must report Complete before the install counts as done;
            // Pending or Delayed leaves the state unchanged for the next step.
            MaintenanceStatus maintenance = host.Maintenance(current);
            if (maintenance != MaintenanceStatus.Complete) {
                // A stalled install's maintenance is recorded as IO_ERROR once, rather than
                // rewriting the journal on every step; a rollback keeps its original error.
                if (maintenance == MaintenanceStatus.Delayed && !restoring && current.LastError != "IO_ERROR") {
                    Journal delayed = current.Copy(); delayed.LastError = "IO_ERROR"; Save(delayed);
                }
                return;
            }
            // Guards against the registered version changing while waiting for maintenance.
            if (host.InstalledVersion() != expected.Version) throw new InvalidDataException("Installed version changed during maintenance.");
            // A finished rollback settles to idle but keeps the error that caused it; a finished
            // install waits for a health confirmation.
            if (restoring) Finish(current, current.LastError, true); else Move(current, "awaitingHealth", null);
            ReleaseDevice();
        }
        /// <summary>
        /// No health run in memory but a recorded launch means the service restarted mid-check, so
        /// the run cannot be confirmed and is rolled back.
        /// </summary>
        void PollHealth(Journal current) {
            if (health == null) {
                if (current.HealthLaunchRecorded) { RollBack(current, "HEALTH_REJECTED"); return; }
                // The callback persists HealthLaunchRecorded and starts the health clock before
                // launching, so the launch is recorded even if the service stops right after.
                health = host.LaunchHealth(current.Target.Version, delegate {
                    Journal marked = current.Copy(); marked.HealthLaunchRecorded = true; Save(marked);
                    healthClock = Stopwatch.StartNew(); healthDeadline = HealthTimeout;
                });
                return;
            }
            if (!HealthAlive()) RollBack(current, "HEALTH_REJECTED");
        }
        /// <summary>
        /// Fails once the run exits, the deadline passes, or the client holding the challenge
        /// exits.
        /// </summary>
        bool HealthAlive() { return health != null && health.Alive && healthClock.Elapsed < healthDeadline && (healthClient == null || healthClient.Alive); }
        void Confirm(Request request, ClientProcess client) {
            // A repeated confirmation from the same live client after success is accepted again
            // without changing anything.
            if (journal.Confirmed != null && journal.Confirmed.Matches(request, client) && client.Alive) return;
            if (journal.State != "awaitingHealth") throw new ServiceError("WRONG_STATE");
            if (request.TransactionId != journal.TransactionId) throw new ServiceError("STALE_TRANSACTION");
            if (!HealthAlive() || challenge == null || !challenge.Matches(request, client) || !health.Accepts(client) || request.Version != host.InstalledVersion()) throw new ServiceError("HEALTH_REJECTED");
            // The confirmed target becomes the new rollback baseline.
            Journal next = journal.Copy(); next.Confirmed = challenge; next.Source = journal.Target;
            Finish(next, null, true);
            // CloseHealth runs even if keeping the health processes fails.
            try { health.KeepProcesses(); } finally { CloseHealth(); }
        }
        object Snapshot(ClientProcess client, bool includeChallenge) {
            var result = new Dictionary<string, object> {
                { "state", deviceBusy && (journal.State == "installing" || journal.State == "rollingBack") ? "waitingIdle" : journal.State },
                { "installedVersion", host.InstalledVersion() }, { "targetVersion", journal.Target == null ? null : (object)journal.Target.Version },
                { "transactionId", journal.TransactionId }, { "lastError", journal.LastError }
            };
            // The first caller accepted by the health run gets the challenge; afterwards only that
            // same process sees the nonce.
            if (includeChallenge && journal.State == "awaitingHealth" && HealthAlive() && client.Alive && (challenge == null ? health.Accepts(client) : challenge.SameClient(client))) {
                if (challenge == null) {
                    // Age of the client process from its start time; for a client started 30
                    // seconds ago the deadline becomes elapsed plus 90 seconds, so the window
                    // closes 120 seconds after the client started.
                    TimeSpan age = DateTime.UtcNow - DateTime.FromFileTimeUtc(client.Started);
                    // A negative age from clock skew or a client older than the timeout gets no
                    // nonce.
                    if (age < TimeSpan.Zero || age >= HealthTimeout) return result;
                    healthDeadline = healthClock.Elapsed + HealthTimeout - age;
                    var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                    healthClient = client.Retain();
                    challenge = new Confirmation { TransactionId = journal.TransactionId, Version = journal.Target.Version, Nonce = Package.Hex(bytes), ProcessId = client.Id, Session = client.Session, Sid = client.Sid, Started = client.Started };
                }
                result.Add("healthNonce", challenge.Nonce);
            }
            return result;
        }
        /// <summary>
        /// Writes a fresh journal that carries over only the baseline, sequence, confirmation,
        /// deferral and cleanup fields, dropping state, target and transaction id.
        /// </summary>
        void Finish(Journal current, string error, bool cleanup = false) {
            Save(new Journal { Source = current.Source, HighestSequence = current.HighestSequence, LastError = error, Confirmed = current.Confirmed, CleanupPending = cleanup || current.CleanupPending, DeferredTarget = current.DeferredTarget, DeferredRetryAt = current.DeferredRetryAt });
        }
        void CleanFinishedTransaction() {
            // Runs only once a transaction is settled, and after a failure waits at least 30
            // seconds before trying again.
            if (!journal.CleanupPending || (journal.State != "idle" && journal.State != "checking") || DateTime.UtcNow < nextCleanup) return;
            try {
                host.RemoveObsoletePackages(journal.Source);
                Journal settled = journal.Copy(); settled.CleanupPending = false; Save(settled);
            } catch (Exception error) {
                // Only file-system and verification errors are absorbed and reported; any other
                // error propagates out of Step.
                if (!(error is IOException) && !(error is UnauthorizedAccessException) && !(error is InvalidDataException)) throw;
                nextCleanup = DateTime.UtcNow.AddSeconds(30);
                host.Report(journal.State, "IO_ERROR", error);
            }
        }
        void RollBack(Journal current, string error) { Move(current, "rollingBack", error); CloseHealth(); }
        /// <summary>
        /// Clears the per-phase flags so the next state starts its installer run and health launch
        /// afresh.
        /// </summary>
        void Move(Journal current, string state, string error) { Journal next = current.Copy(); next.State = state; next.LastError = error; next.InstallerComplete = false; next.HealthLaunchRecorded = false; Save(next); }
        /// <summary>
        /// The journal is written to disk before memory is updated, so a failed write leaves the
        /// in-memory state unchanged; the lock is re-entrant for callers already holding the gate.
        /// </summary>
        void Save(Journal next) { lock (gate) { host.Save(next); journal = next; } }
        bool AcquireDevice() {
            // An already held lock is kept; otherwise one attempt is made per call.
            if (deviceLock == null) deviceLock = host.TryDeviceLock();
            deviceBusy = deviceLock == null; return !deviceBusy;
        }
        void ReleaseDevice() { if (deviceLock != null) { deviceLock.Dispose(); deviceLock = null; } }
        void CloseHealth() { if (health != null) health.Dispose(); health = null; if (healthClient != null) healthClient.Dispose(); healthClient = null; challenge = null; }
        public void Dispose() { lock (gate) { CloseHealth(); ReleaseDevice(); } }
    }
}
