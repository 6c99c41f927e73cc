/*
 * Tests the setup assembly: Main's argument check, install and repair with service restart or
 * restore, when a journal allows repair, gateway process names, legacy registrations, ACL checks,
 * and ProgramExchange. ProgramExchange swaps a staged program folder in for the installed one,
 * using .staging and .previous siblings. Exchange injects move, remove and pause delegates so
 * tests can force failures and record retry waits. Each instance works in a temp parent holding a
 * Gateway folder whose app.txt says old.
 */
extern alias Setup;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Web.Script.Serialization;
using Xunit;
using MachinePaths = Setup::MachinePaths;
using MachineSetup = Setup::MachineSetup;
using ProgramExchange = Setup::ProgramExchange;

public class SetupTests : IDisposable {
    readonly string parent = Path.Combine(Path.GetTempPath(), "setup-" + Guid.NewGuid().ToString("N"));
    readonly string program;
    readonly List<int> pauses = new List<int>();

    public SetupTests() { program = Path.Combine(parent, "Gateway"); Directory.CreateDirectory(program); File.WriteAllText(Path.Combine(program, "app.txt"), "old"); }
    public void Dispose() { Directory.Delete(parent, true); }

    ProgramExchange Exchange(Action<string, string> move = null, Action<string> remove = null) {
        // The third delegate refuses a path that is a file. Move and remove default to real
        // directory operations, and each pause is appended to pauses.
        return new ProgramExchange(program, TextWriter.Null, path => { if (File.Exists(path)) throw new IOException(path + ": not a directory."); }, move ?? Directory.Move, remove ?? (path => Directory.Delete(path, true)), pauses.Add);
    }
    static void Prepare(string stage) { Directory.CreateDirectory(stage); File.WriteAllText(Path.Combine(stage, "app.txt"), "new"); }
    string Installed { get { return File.ReadAllText(Path.Combine(program, "app.txt")); } }

    [Fact]
    public void MainAnswersWrongArgumentsWithFive() {
        MethodInfo main = typeof(MachineSetup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(5, main.Invoke(null, new object[] { new[] { "install", "Bririvan Master Gateway", "1.2", "normal", "0", "1", "setup.exe" } }));
    }

    [Fact]
    public void InstallStartsTheServiceOnlyAfterSuccessAndRestoresOnFailure() {
        var calls = new List<string>();
        // Exit code 0 runs start, a nonzero code returns unchanged with neither start nor restore,
        // and a null start is skipped. A thrown install runs restore and rethrows the same
        // exception. If restore also throws, both come back in an AggregateException with the
        // install failure first.
        Assert.Equal(0, MachineSetup.InstallWithServiceRecovery(() => 0, () => calls.Add("start"), () => calls.Add("restore"), "svc"));
        Assert.Equal(22, MachineSetup.InstallWithServiceRecovery(() => 22, () => calls.Add("start"), () => calls.Add("restore"), "svc"));
        Assert.Equal(0, MachineSetup.InstallWithServiceRecovery(() => 0, null, () => calls.Add("restore"), "svc"));
        Assert.Equal(new[] { "start" }, calls);
        var failure = new IOException("install failed");
        Assert.Same(failure, Assert.Throws<IOException>(() => MachineSetup.InstallWithServiceRecovery(() => { throw failure; }, null, () => calls.Add("restore"), "svc")));
        Assert.Equal("restore", calls[1]);
        var both = Assert.Throws<AggregateException>(() => MachineSetup.InstallWithServiceRecovery(() => { throw failure; }, null, () => { throw new InvalidOperationException("restore failed"); }, "svc"));
        Assert.Same(failure, both.InnerExceptions[0]);
    }

    [Fact]
    public void RepairRestartsOnlyAVerifiedServiceThatWasRunning() {
        var calls = new List<string>();
        // Nothing runs when the flag is false or the second delegate returns true. Otherwise
        // verify runs before start, and a throwing verify stops start from running.
        MachineSetup.RestoreRepairService(false, () => false, () => calls.Add("start"), () => calls.Add("verify"));
        MachineSetup.RestoreRepairService(true, () => true, () => calls.Add("start"), () => calls.Add("verify"));
        Assert.Empty(calls);
        MachineSetup.RestoreRepairService(true, () => false, () => calls.Add("start"), () => calls.Add("verify"));
        Assert.Equal(new[] { "verify", "start" }, calls);
        Assert.Throws<IOException>(() => MachineSetup.RestoreRepairService(true, () => false, () => calls.Add("start"), () => { throw new IOException("journal missing"); }));
        Assert.Equal(2, calls.Count);
    }

    [Theory]
    [InlineData(null, true)]
    [InlineData("{\"state\":\"idle\",\"target\":null,\"transactionId\":null}", true)]
    [InlineData("{\"state\":\"failed\"}", true)]
    [InlineData("{\"state\":\"installing\"}", false)]
    [InlineData("{\"state\":\"idle\",\"target\":{\"version\":\"1.0.0\"}}", false)]
    [InlineData("{\"state\":\"failed\",\"transactionId\":\"1\"}", false)]
    public void RepairNeedsASettledJournal(string journal, bool repairable) {
        // Repair is allowed with no journal, or with an idle or failed journal lacking target and
        // transaction id. An installing state, any target or any transaction id blocks it.
        Assert.Equal(repairable, MachineSetup.CanRepair(journal == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(journal)));
    }

    [Theory]
    [InlineData("Bririvan Master Gateway", true)]
    [InlineData("bririvanmastergatewaygui", true)]
    [InlineData("Bririvan-Master-Gateway-Update-Test-Portable-2", true)]
    [InlineData("Bririvan Master Gateway Helper", false)]
    public void GatewayProcessNames(string name, bool gateway) { Assert.Equal(gateway, MachineSetup.IsGateway(name)); }

    [Fact]
    public void ReplaceActivatesTheStagedProgramAndDropsTheBackup() {
        // A successful Replace leaves the staged content installed and neither sibling folder
        // behind.
        Exchange().Replace(Prepare);
        Assert.Equal("new", Installed);
        Assert.False(Directory.Exists(program + ".previous") || Directory.Exists(program + ".staging"));
    }

    [Fact]
    public void ExistingBackupBlocksTheExchangeAndLeavesTheProgram() {
        Directory.CreateDirectory(program + ".previous");
        // A leftover .previous that cannot be removed blocks the exchange before the program
        // moves, and the staging folder is removed.
        var exchange = Exchange(remove: path => { if (path.EndsWith(".previous")) throw new IOException("in use"); Directory.Delete(path, true); });
        Assert.Throws<Setup::ProgramExchangeBlocked>(() => exchange.Replace(Prepare));
        Assert.Equal("old", Installed);
        Assert.False(Directory.Exists(program + ".staging"));
    }

    [Fact]
    public void FailedActivationPutsTheBackupBack() {
        // When moving staging into place fails, the backup is moved back and the original
        // exception surfaces.
        var exchange = Exchange(move: (source, target) => { if (source.EndsWith(".staging")) throw new InvalidOperationException("activation failed"); Directory.Move(source, target); });
        Assert.Throws<InvalidOperationException>(() => exchange.Replace(Prepare));
        Assert.Equal("old", Installed);
        Assert.False(Directory.Exists(program + ".previous"));
    }

    [Fact]
    public void SharingViolationIsRetriedWithADoublingWait() {
        int refusals = 0;
        // Moving the program folder fails five times with the sharing HResult. The waits double
        // from 100, but the fifth is 1500 rather than 1600.
        var exchange = Exchange(move: (source, target) => { if (source == program && refusals++ < 5) throw new IOException("sharing violation", unchecked((int)0x80070020)); Directory.Move(source, target); });
        exchange.Replace(Prepare);
        Assert.Equal("new", Installed);
        Assert.Equal(new[] { 100, 200, 400, 800, 1500 }, pauses);
    }

    [Fact]
    public void RecoverRestoresAnInterruptedActivation() {
        // With the program moved to .previous and an empty staging folder, Recover returns true,
        // moves the backup back and removes staging.
        Directory.Move(program, program + ".previous");
        Directory.CreateDirectory(program + ".staging");
        Assert.True(Exchange().Recover());
        Assert.Equal("old", Installed);
        Assert.False(Directory.Exists(program + ".staging"));
    }

    static void Check(string sddl, bool removableShortcut = false) { MachinePaths.CheckAcl("item", new RawSecurityDescriptor(sddl), false, removableShortcut); }

    [Fact]
    public void AclCheckRefusesUntrustedWritersInOrder() {
        // SYSTEM and Administrators with full access and Users with read and execute pass. Owner
        // Users, or Users with full access, fail. An Everyone deny of write DAC, delete child and
        // delete placed before the Users allow passes, but placed after it fails. Inherit-only
        // full access for Users passes. Users delete passes only with removableShortcut.
        Check("O:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;BU)");
        Assert.Throws<IOException>(() => Check("O:BUD:P(A;;FA;;;SY)"));
        Assert.Throws<IOException>(() => Check("O:BAD:P(A;;FA;;;SY)(A;;FA;;;BU)"));
        Check("O:BAD:(D;;WDDCSD;;;WD)(A;;GRWDDCSD;;;BU)");
        Assert.Throws<IOException>(() => Check("O:BAD:(A;;GRWDDCSD;;;BU)(D;;WDDCSD;;;WD)"));
        Check("O:BAD:P(A;OICIIO;FA;;;BU)");
        Check("O:BAD:P(A;;GRSD;;;BU)", true);
        Assert.Throws<IOException>(() => Check("O:BAD:P(A;;GRSD;;;BU)"));
    }

    [Theory]
    [InlineData("Bririvan Master Gateway", "2.0.5", true)]
    [InlineData("Bririvan Master Gateway 2.0.7.0", null, true)]
    [InlineData("Bririvan Master Gateway", "2.1.0", false)]
    [InlineData("Bririvan Master Gateway Update Test", "2.0.5", false)]
    public void LegacyRegistrations(string name, string version, bool legacy) {
        Assert.Equal(legacy, Setup::MachineProfiles.IsLegacyGatewayRegistration(new Setup::MachineIdentity(false), name, version));
    }
}
