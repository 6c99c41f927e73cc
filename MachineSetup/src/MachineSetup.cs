/*
 * Runs the elevated machine-wide setup for one gateway channel: a seven-argument command line
 * selects check, install, start, remove or delete-data, and the process exit code reports the
 * outcome. Main validates the arguments, the administrator or SYSTEM identity, the installation
 * folders and the registry product registration before any action runs. Update and rollback modes
 * also require a service journal whose recorded size and hash match the setup package. Manual
 * installs and removals open an empty lock file exclusively, wait briefly for or refuse to run
 * alongside any running gateway process, and re-check the journal's idle state around service
 * stops. Program folder swaps go through ProgramExchange with a per-run log, and a failed manual
 * repair restarts a service that was running before.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Bririvan.GatewayMachineService;

/// <summary>
/// All members are static; the only shared state is readonly configuration and the payload
/// directory, so each action derives everything else from MachineIdentity and the registry.
/// </summary>
internal static class MachineSetup {
  /// <summary>
  /// Payload files (app.zip, the helper executables, the service and maintenance binaries) are read
  /// from the directory this setup executable runs from.
  /// </summary>
  private static readonly string Payload = AppDomain.CurrentDomain.BaseDirectory;
  /// <summary>
  /// Accepts exactly three dot-separated decimal parts such as 1.4.0; \A and \z anchor the whole
  /// string, so a trailing newline or a suffix like 1.4.0-beta is rejected.
  /// </summary>
  private static readonly Regex VersionPattern = new Regex(
    @"\A[0-9]+\.[0-9]+\.[0-9]+\z");
  /// <summary>
  /// Exit code returned when the program folder swap is blocked but the installed files are proven
  /// unchanged.
  /// </summary>
  private const int InstallDeferred = 22;
  private const string ProgramAcl = MachinePaths.Rx;
  private const string ServiceAcl = MachinePaths.Private;
  private const string DataAcl = MachinePaths.Calibration;
  /// <summary>
  /// SDDL for the lock file: owner and group Administrators, a protected DACL with full access for
  /// SYSTEM and Administrators and read and execute for Users.
  /// </summary>
  private const string LockAcl =
    "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;BU)";
  private const string AutostartKey = MachineIdentity.RunKey;

  /// <summary>
  /// Native calls used to read another process's image path when its process name alone does not
  /// identify it.
  /// </summary>
  [DllImport("kernel32.dll", SetLastError = true)]
  private static extern IntPtr OpenProcess(int access, bool inheritHandle,
    int processId);
  [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW",
    SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool QueryFullProcessImageName(IntPtr process, int flags,
    StringBuilder name, ref int size);
  [DllImport("kernel32.dll")]
  private static extern bool CloseHandle(IntPtr handle);

  [STAThread]
  private static int Main(string[] args) {
    try {
      // The update service invokes only the specific elevated execution forms.
      if (args.Length != 7 || !VersionPattern.IsMatch(args[2])) {
        throw new ArgumentException("Invalid setup parameters.");
      }
      var id = MachineIdentity.FromProduct(args[1]);
      var action = args[0];
      var version = args[2];
      var mode = args[3];
      var wizard = args[6];
      // update and rollback are the internal modes; normal is the only other accepted value, so an
      // unknown mode fails before any identity or file check.
      var internalMode = mode == "update" || mode == "rollback";
      if (!internalMode && mode != "normal") {
        throw new ArgumentException("Invalid setup mode.");
      }
      // Every mode needs an elevated administrator token; internal modes additionally need the
      // LocalSystem account, so a manual administrator cannot run them.
      using (var current = WindowsIdentity.GetCurrent()) {
        if (!new WindowsPrincipal(current).IsInRole(
          WindowsBuiltInRole.Administrator)) {
          throw new UnauthorizedAccessException(
            "Administrative rights are required.");
        }
        if (internalMode && !current.IsSystem) {
          throw new UnauthorizedAccessException(
            "The update service must run this mode.");
        }
      }
      // The 64-bit registry view is opened explicitly so product and uninstall keys are read and
      // written in one place regardless of process bitness.
      using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
        RegistryView.Registry64)) {
        // Reject unsafe installation state before checks mutate installer files.
        var removing = action == "remove" || action == "delete-data";
        PreflightPaths(id, removing);
        // Null means no product key; a key with an inconsistent version, install directory or
        // channel throws instead of counting as absent.
        var installedVersion = InstalledVersion(machine, id);
        // Internal modes only serve an installed product and only check or install, and the
        // journal must authorize the exact package passed in args[6].
        if (internalMode) {
          if (installedVersion == null || (action != "check" &&
            action != "install")) {
            throw new IOException("The selected machine product is not installed.");
          }
          VerifyTransaction(ReadJournal(id), mode, version, wizard);
        } else if (action == "check" || action == "install") {
          // Manual check or install is allowed on a fresh machine or as a repair of the same
          // version; for example 1.3.0 installed and 1.4.0 requested fails here.
          if (installedVersion != null && installedVersion != version) {
            throw new IOException(id.Program +
              ": use the installed version for repair or remove it before manual setup.");
          }
          RequireIdle(id);
        }
        if (action == "check") {
          // Fails at once if a gateway runs, then finishes any interrupted program swap; exit code
          // 0 means a product registration or uninstaller exists, 20 means neither.
          CheckRunning();
          RecoverProgram(id, action, mode, installedVersion != null);
          return (installedVersion != null ||
            MachinePaths.Exists(id.Uninstaller)) ? 0 : 20;
        }
        if (action == "install") {
          return Install(machine, id, version, action, mode, internalMode,
            installedVersion == null, args[4] == "1", args[5], wizard);
        }
        // start needs the installed version to equal args[2], recovers a missing program folder
        // from swap residue, then launches the login helper from the desktop context.
        if (action == "start") {
          if (installedVersion != version) throw new IOException(
            "The selected setup version is not installed.");
          if (!MachinePaths.Exists(id.Program)) RecoverProgram(id, action, mode,
            true);
          MachinePaths.VerifyFile(id.Login, false);
          MachineShortcuts.StartFromDesktop(id.Login,
            Environment.SystemDirectory);
          return 0;
        }
        // Removal is accepted only when launched from a staged wizard copy; Remove returns false
        // when any cleanup step was merely recorded as failed, which gives exit code 21.
        if (action == "remove" || action == "delete-data") {
          RequireStagedWizard(id, wizard);
          return Remove(machine, id, action == "delete-data") ? 0 : 21;
        }
        throw new ArgumentException("Unknown setup action.");
      }
    } catch (System.ServiceProcess.TimeoutException error) {
      // Service waits and other timeouts share exit code 1460 with their message printed; every
      // other failure exits with 5.
      Console.WriteLine(error.Message);
      return 1460;
    } catch (System.TimeoutException error) {
      Console.WriteLine(error.Message);
      return 1460;
    } catch (Exception error) {
      Console.WriteLine(error.Message);
      return 5;
    }
  }

  /// <summary>
  /// Returns the registered version only when Version matches the pattern, InstallDir equals
  /// id.Program ignoring case and Channel equals id.Channel exactly; any mismatch throws, so a
  /// foreign registration blocks every action.
  /// </summary>
  private static string InstalledVersion(RegistryKey machine,
    MachineIdentity id) {
    using (var key = machine.OpenSubKey(id.Key)) {
      if (key == null) return null;
      var version = key.GetValue("Version") as string;
      if (version == null || !VersionPattern.IsMatch(version) ||
        !string.Equals(key.GetValue("InstallDir") as string, id.Program,
          StringComparison.OrdinalIgnoreCase) ||
        !string.Equals(key.GetValue("Channel") as string, id.Channel,
          StringComparison.Ordinal)) {
        throw new IOException(key.Name + ": unexpected product registration.");
      }
      return version;
    }
  }

  /// <summary>
  /// Checks existing folders before any action changes files; the shared parent roots pass null for
  /// the ACL while program, service and data folders are checked against their expected ACLs.
  /// </summary>
  private static void PreflightPaths(MachineIdentity id, bool removing) {
    MachinePaths.VerifyDirectory(MachineIdentity.ProgramParent, null, true);
    MachinePaths.VerifyDirectory(id.Program, ProgramAcl, true);
    MachinePaths.VerifyDirectory(id.ProgramFilesRoot, null, true);
    MachinePaths.VerifyDirectory(id.ServiceRoot, ProgramAcl, true);
    MachinePaths.VerifyDirectory(id.CommonData, null, true);
    MachinePaths.VerifyDirectory(id.Data, ProgramAcl, true);
    MachinePaths.VerifyDirectory(id.Session, ProgramAcl, true);
    // Removal skips the update, log, calibration and device folders here so their problems are
    // collected per folder later by RemoveCheckedDataFolder; only the journal folder must be valid
    // because RequireIdle reads it.
    if (!removing) {
      foreach (var path in PrivateFolders(id)) MachinePaths.VerifyDirectory(
        path, ServiceAcl, true);
      foreach (var path in new[] { id.Calibration, id.Devices }) {
        MachinePaths.VerifyDirectory(path, DataAcl, true);
      }
    } else MachinePaths.VerifyDirectory(id.Journal, ServiceAcl, true);
    // An existing lock file must be an empty regular file; a missing one is created by EnsurePaths
    // during install.
    if (MachinePaths.Exists(id.Lock)) CheckLock(id);
  }

  /// <summary>
  /// The folders restricted by ServiceAcl; EnsurePaths creates them and PreflightPaths verifies
  /// them, so both stay in step through this one list.
  /// </summary>
  private static string[] PrivateFolders(MachineIdentity id) {
    return new[] { id.Update, id.Journal, id.ServiceLogs };
  }

  /// <summary>
  /// Parent roots are only created when absent so an existing root keeps its ACL; product folders
  /// go through EnsureDirectory on every install.
  /// </summary>
  private static void EnsurePaths(MachineIdentity id) {
    foreach (var path in new[] { MachineIdentity.ProgramParent,
      id.ProgramFilesRoot, id.CommonData }) {
      if (!MachinePaths.Exists(path)) {
        MachinePaths.EnsureDirectory(path, ProgramAcl);
      }
    }
    MachinePaths.EnsureDirectory(id.ServiceRoot, ProgramAcl);
    MachinePaths.EnsureDirectory(id.Data, ProgramAcl);
    MachinePaths.EnsureDirectory(id.Session, ProgramAcl);
    foreach (var path in PrivateFolders(id)) {
      MachinePaths.EnsureDirectory(path, ServiceAcl);
    }
    foreach (var path in new[] { id.Calibration, id.Devices }) {
      MachinePaths.EnsureDirectory(path, DataAcl);
    }
    // CreateNew applies the descriptor at creation, so the file never exists with inherited
    // permissions; if another process creates it first, CreateNew throws.
    if (!MachinePaths.Exists(id.Lock)) {
      var security = new FileSecurity();
      security.SetSecurityDescriptorSddlForm(LockAcl);
      using (new FileStream(id.Lock, FileMode.CreateNew,
        FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.None,
        security)) { }
    }
    // Re-verified even when just created, so a pre-existing file with content or the wrong owner
    // stops the install.
    CheckLock(id);
  }

  /// <summary>
  /// The lock file carries no data; it is only opened with FileShare.None for mutual exclusion, so
  /// any bytes mean it is not the file this setup creates.
  /// </summary>
  private static void CheckLock(MachineIdentity id) {
    MachinePaths.VerifyFile(id.Lock, false);
    if (new FileInfo(id.Lock).Length != 0) {
      throw new IOException(id.Lock + ": expected an empty device lock.");
    }
  }

  /// <summary>
  /// Matches a process name against either product name, the fixed gateway executable names and the
  /// portable build prefixes, all ignoring case.
  /// </summary>
  internal static bool IsGateway(string name) {
    return (IsGatewayProduct(name) ||
      name.Equals("BririvanMasterGateway", StringComparison.OrdinalIgnoreCase) ||
      name.Equals("BririvanMasterGatewayGui", StringComparison.OrdinalIgnoreCase) ||
      name.StartsWith("Bririvan-Master-Gateway-Portable-",
        StringComparison.OrdinalIgnoreCase)) ||
      name.StartsWith("Bririvan-Master-Gateway-Update-Test-Portable-",
        StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// A process counts as a gateway when its name matches or its executable's version metadata names
  /// a gateway product; a process that cannot be opened or queried counts as not running unless
  /// requireMetadata turns a metadata read failure into an error.
  /// </summary>
  private static bool IsGatewayProcess(Process process, bool requireMetadata) {
    try {
      if (IsGateway(process.ProcessName)) return true;
      const int queryLimitedInformation = 0x1000;
      var handle = OpenProcess(queryLimitedInformation, false, process.Id);
      if (handle == IntPtr.Zero) return false;
      try {
        // 32768 characters covers extended-length paths; size goes in as the buffer capacity and
        // comes back as the written length.
        var path = new StringBuilder(32768);
        var size = path.Capacity;
        if (!QueryFullProcessImageName(handle, 0, path, ref size)) return false;
        try {
          return HasGatewayImage(path.ToString());
        } catch (IOException error) {
          // During delete-data an unreadable executable aborts the scan, since a gateway that
          // cannot be ruled out could still be using the data being deleted.
          if (requireMetadata) {
            throw new IOException(path + ": unable to inspect the executable before deleting data.", error);
          }
          return false;
        } catch (UnauthorizedAccessException error) {
          if (requireMetadata) {
            throw new IOException(path + ": access denied reading executable metadata before deleting data.", error);
          }
          return false;
        }
      } finally {
        CloseHandle(handle);
      }
    } catch (InvalidOperationException) {
    } catch (System.ComponentModel.Win32Exception) {
    }
    // Reached when the process exits or its properties cannot be read during the checks.
    return false;
  }

  /// <summary>
  /// Keeps the image open with read-only sharing while reading its version info; InternalName must
  /// name a product and so must ProductName or FileDescription.
  /// </summary>
  private static bool HasGatewayImage(string path) {
    using (var stream = File.Open(path, FileMode.Open, FileAccess.Read,
        FileShare.Read)) {
      var version = FileVersionInfo.GetVersionInfo(path);
      return IsGatewayProduct(version.InternalName) &&
        (IsGatewayProduct(version.ProductName) ||
          IsGatewayProduct(version.FileDescription));
    }
  }

  private static bool IsGatewayProduct(string name) {
    return string.Equals(name, MachineIdentity.StableProduct,
      StringComparison.OrdinalIgnoreCase) ||
      string.Equals(name, MachineIdentity.QaProduct,
        StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Snapshots every process and disposes all Process objects, even when Any stops early or a check
  /// throws.
  /// </summary>
  private static bool GatewayRunning(bool requireMetadata) {
    var processes = Process.GetProcesses();
    try {
      return processes.Any(process => IsGatewayProcess(process,
        requireMetadata));
    } finally {
      foreach (var process in processes) process.Dispose();
    }
  }

  /// <summary>
  /// Without waitForExit a running gateway fails at once; with it, the check polls every 100 ms and
  /// fails once 10 seconds have passed. The message is German when the UI language is German.
  /// </summary>
  private static void CheckRunning(bool requireMetadata = false,
    bool waitForExit = false) {
    var stopwatch = Stopwatch.StartNew();
    while (GatewayRunning(requireMetadata)) {
      if (!waitForExit || stopwatch.ElapsedMilliseconds >= 10000) {
        throw new IOException(
          CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de"
            ? "Bitte beenden Sie alle laufenden Gateway-Varianten über ihr Taskleistenmenü und versuchen Sie es erneut."
            : "Quit all running gateway variants from their taskbar menu and try again.");
      }
      Thread.Sleep(100);
    }
  }

  private static string JournalFile(MachineIdentity id) {
    return Path.Combine(id.Journal, "transaction.json");
  }

  /// <summary>
  /// Returns null when no journal exists, which callers treat as idle; otherwise the file must pass
  /// VerifyFile and carry schema 1.
  /// </summary>
  private static Dictionary<string, object> ReadJournal(MachineIdentity id) {
    var path = JournalFile(id);
    if (!MachinePaths.Exists(path)) return null;
    MachinePaths.VerifyFile(path, false);
    var journal = new JavaScriptSerializer().Deserialize<
      Dictionary<string, object>>(File.ReadAllText(path));
    object schema;
    // Equals compares boxed values by type and value, so schema must deserialize to the integer 1.
    if (journal == null || !journal.TryGetValue("schema", out schema) ||
      !Equals(schema, 1)) throw new IOException(path + ": unsupported journal.");
    return journal;
  }

  /// <summary>
  /// Passes when CanRepair accepts the journal; during removal a journal in state failed is
  /// accepted too, so a broken update cannot block uninstalling.
  /// </summary>
  private static void RequireIdle(MachineIdentity id, bool removing = false) {
    var journal = ReadJournal(id);
    if (!CanRepair(journal) &&
      (!removing || !Equals(journal["state"], "failed"))) {
      throw new IOException(JournalFile(id) +
        ": installation or recovery is active. Try again when the service is idle.");
    }
  }

  /// <summary>
  /// A missing journal always allows repair; otherwise the state, target and transactionId (null
  /// when absent) are handed to RepairJournal to decide.
  /// </summary>
  internal static bool CanRepair(Dictionary<string, object> journal) {
    if (journal == null) return true;
    object target;
    journal.TryGetValue("target", out target);
    object transactionId;
    journal.TryGetValue("transactionId", out transactionId);
    return RepairJournal.CanRepair(journal["state"] as string, target,
      transactionId);
  }

  // Validate the journal before the package itself can authorize an install.
  internal static void VerifyTransaction(Dictionary<string, object> journal,
    string mode, string version, string setup) {
    // update needs state installing and checks the target entry; rollback needs rollingBack and
    // checks the source entry.
    var expectedState = mode == "update" ? "installing" : "rollingBack";
    var expectedField = mode == "update" ? "target" : "source";
    Guid transactionId;
    // The transaction ID must be a non-empty GUID in the hyphenated D format, 8-4-4-4-12 hex
    // digits.
    if (journal == null || !Equals(journal["state"], expectedState) ||
      !Guid.TryParseExact(journal["transactionId"] as string, "D", out transactionId) ||
      transactionId == Guid.Empty) throw new IOException(
      "The protected journal does not authorize this operation.");
    // The entry must name this exact version and its artifact file name; for version 1.4.0 that
    // name ends in -1.4.0-win-x64.exe.
    var expected = journal[expectedField] as Dictionary<string, object>;
    if (expected == null || !Equals(expected["version"], version) ||
      !Equals(expected["file"], Artifact(version))) {
      throw new IOException("The protected journal does not authorize this package version.");
    }
    string hash;
    // Size and hash come from one open stream while the parent folders are held, so the checked
    // file is the one hashed; the hash is lowercase hex without dashes to compare with the journal
    // text.
    using (MachinePaths.HoldParents(setup)) using (var stream =
      MachinePaths.OpenRegularRead(setup)) using (var sha = SHA256.Create()) {
      if (stream.Length != Convert.ToInt64(expected["size"],
        CultureInfo.InvariantCulture)) throw new IOException("The package size does not match the service journal.");
      hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    if (!Equals(expected["sha256"], hash)) {
      throw new IOException("The package hash does not match the service journal.");
    }
  }

  private static string Artifact(string version) {
    return "Bririvan-Master-Gateway-Machine-Setup-" + version + "-win-x64.exe";
  }

  /// <summary>
  /// Fingerprints the installed executable and app.asar as Base64 SHA-256, in that order; null when
  /// either file is missing, which disables the deferral check in Install.
  /// </summary>
  private static string[] ProgramHashes(MachineIdentity id) {
    var asar = Path.Combine(id.Program, "resources", "app.asar");
    if (!MachinePaths.Exists(id.ProgramExe) || !MachinePaths.Exists(asar)) return null;
    return new[] { id.ProgramExe, asar }.Select(path => {
      using (MachinePaths.HoldParents(path))
      using (var sha = SHA256.Create()) using (var stream =
        MachinePaths.OpenRegularRead(path)) {
        return Convert.ToBase64String(sha.ComputeHash(stream));
      }
    }).ToArray();
  }

  /// <summary>
  /// Installs or repairs; internal modes only change the program folder, a staged service binary
  /// and the product key, while normal mode also configures the service, shortcuts, autostart and
  /// the cached setup copy.
  /// </summary>
  private static int Install(RegistryKey machine, MachineIdentity id,
    string version, string action, string mode, bool internalMode, bool first,
    bool desktop, string autostart, string setup) {
    // Internal updates wait up to 10 seconds for gateways to exit; manual runs fail immediately.
    CheckRunning(waitForExit: internalMode);
    EnsurePaths(id);
    // Manual runs hold the lock file exclusively for the whole install, so a concurrent check,
    // install or remove cannot open it; internal modes open no handle here.
    using (var serviceOwnershipLock = internalMode ? null :
      new FileStream(id.Lock, FileMode.Open, FileAccess.Read, FileShare.None)) {
      // A second checked plan must also wait for or observe the first mutation.
      CheckRunning();
      var existingService = Services.Verify(machine, id);
      if (internalMode && !existingService) throw new IOException(
        id.Service + ": service registration missing.");
      // A failed manual repair restarts the service only if it was running beforehand.
      var resumeService = !internalMode && existingService &&
        Services.IsRunning(id);
      // Check every fixed payload item before changing machine state.
      foreach (var file in new[] { "app.zip", "GatewayLogin.exe",
        "GatewayRemove.exe", "GatewayRemoveWizard.exe", id.Service + ".exe" }) {
        if (!File.Exists(Path.Combine(Payload, file))) {
          throw new IOException("Missing installer payload: " + file);
        }
      }
      if (!internalMode && !File.Exists(Path.Combine(
        Payload, "Maintenance.exe"))) {
        throw new IOException("Missing installer payload: Maintenance.exe");
      }
      // Deferral is possible only in internal mode when the journal's source version equals the
      // registered version; the current program files are then hashed as a baseline.
      var previousVersion = InstalledVersion(machine, id);
      var journalSource = internalMode ? ReadJournal(id)["source"] as
        Dictionary<string, object> : null;
      var previousHashes = journalSource != null && Equals(journalSource["version"],
        previousVersion) ? ProgramHashes(id) : null;
      // The second argument starts the service after a successful normal install; the third
      // restores a previously running service if anything throws.
      return InstallWithServiceRecovery(() => {
        try {
          if (!internalMode) {
            // Idle is checked before and after stopping the service, so a transaction that began
            // during the stop still blocks the install.
            RequireIdle(id);
            if (existingService) Services.Stop(id);
            RequireIdle(id);
          }
          ReplaceProgram(id, action, mode, !first);
        } catch (ProgramExchangeBlocked blocked) {
          // A blocked swap returns exit code 22 only when the registration and both file hashes
          // still equal the baseline, showing the old program is intact; any other state rethrows.
          if (previousHashes != null &&
            InstalledVersion(machine, id) == previousVersion) {
            var currentHashes = ProgramHashes(id);
            if (currentHashes != null &&
              previousHashes.SequenceEqual(currentHashes)) {
              Console.WriteLine(blocked.Message);
              return InstallDeferred;
            }
          }
          throw;
        }
        // Internal updates place the service binary beside the current one with a .next suffix; a
        // manual repair of a running service replaces the file in place.
        CopyPayload(id.Service + ".exe", id.ServiceExe + (internalMode ?
          ".next" : ""), resumeService);
        WriteProduct(machine, id, version);
        // Internal modes stop here, leaving service configuration, shortcuts and autostart
        // untouched.
        if (internalMode) return 0;
        CopyPayload("Maintenance.exe", id.Maintenance);
        Services.Configure(id, existingService);
        Services.Run(id.Maintenance, "--register", id.ServiceRoot);
        // Without a journal, this setup is copied into the update folder under its artifact name;
        // RemoveFile clears any stale copy first so CreateNew succeeds.
        if (!MachinePaths.Exists(JournalFile(id))) {
          // This covers new installations and repairs without an update journal.
          var copy = Path.Combine(id.Update, Artifact(version));
          MachinePaths.RemoveFile(copy);
          using (MachinePaths.HoldParents(setup))
          using (var source = MachinePaths.OpenRegularRead(setup))
          using (var target = new FileStream(copy,
            FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            source.CopyTo(target);
            target.Flush(true);
          }
          MachinePaths.SetAdministratorOwner(copy);
          MachinePaths.VerifyFile(copy, false);
        }
        // Seeds the service with the installed version after the cached package exists.
        Services.Run(id.ServiceExe, "--seed " + version, id.ServiceRoot);
        MachineShortcuts.Install(id, first, desktop, Payload);
        // Writes the quoted login helper path under the autostart key, in a value named after the
        // service.
        using (var key = machine.CreateSubKey(AutostartKey)) {
          key.SetValue(id.Service, Services.Quote(id.Login));
        }
        // Any autostart argument other than 0 or 1 leaves the stored preference unchanged.
        if (autostart == "0" || autostart == "1") {
          MachineProfiles.SetInteractivePreference(id,
            autostart == "1" ? 1 : 0);
        }
        return 0;
      }, internalMode ? null : new Action(() => Services.Start(id)),
        () => RestoreRepairService(resumeService,
          () => Services.IsRunning(id),
          () => Services.Start(id),
          () => {
            // Before a restart, the service registration, its executable and the journal must all
            // still be present.
            if (!Services.Verify(machine, id)) {
              throw new IOException(id.Service + ": service registration missing.");
            }
            MachinePaths.VerifyFile(id.ServiceExe, false);
            if (ReadJournal(id) == null) {
              throw new IOException(JournalFile(id) + ": service journal missing.");
            }
          }), id.Service);
    }
  }

  /// <summary>
  /// Acts only when the service was running before and is stopped now; verify throws to keep a
  /// service with a missing registration or journal from starting.
  /// </summary>
  internal static void RestoreRepairService(bool resumeService,
    Func<bool> running, Action start, Action verify) {
    if (!resumeService || running()) return;
    // Verify before returning a running process to ordinary repair use.
    verify();
    start();
  }

  /// <summary>
  /// Runs install, then start only for result 0, so a deferred result leaves the service alone. Any
  /// exception, including one from start, runs restore; if restore also fails both errors are
  /// raised together, otherwise the original exception is rethrown.
  /// </summary>
  internal static int InstallWithServiceRecovery(Func<int> install,
    Action start, Action restore, string service) {
    try {
      var result = install();
      if (result == 0 && start != null) start();
      return result;
    } catch (Exception error) {
      try {
        restore();
      } catch (Exception recovery) {
        throw new AggregateException(service +
          ": installation and service recovery failed.", error, recovery);
      }
      throw;
    }
  }

  /// <summary>
  /// The log name uses the UTC time to the second plus a GUID, so concurrent runs never collide;
  /// AutoFlush keeps entries on disk if the process dies mid-swap. The caller owns the returned
  /// writer, which is disposed here only if writing the header fails.
  /// </summary>
  private static StreamWriter OpenProgramExchangeLog(MachineIdentity id,
    string action, string mode) {
    MachinePaths.VerifyDirectory(id.ServiceLogs, ServiceAcl, false);
    var path = Path.Combine(id.ServiceLogs, "setup-" +
      DateTime.UtcNow.ToString("yyyyMMdd-HHmmss",
        CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N") +
      ".log");
    using (MachinePaths.HoldParents(path)) {
      var stream = new StreamWriter(new FileStream(path,
        FileMode.CreateNew, FileAccess.Write, FileShare.Read));
      try {
        stream.AutoFlush = true;
        stream.WriteLine("{0:o} action={1} mode={2} channel={3}",
          DateTime.UtcNow, action, mode, id.Channel);
        return stream;
      } catch {
        stream.Dispose();
        throw;
      }
    }
  }

  /// <summary>
  /// Binds ProgramExchange to the program folder, checking each folder it touches against
  /// ProgramAcl.
  /// </summary>
  private static ProgramExchange ProgramFolders(MachineIdentity id,
    TextWriter log) {
    return new ProgramExchange(id.Program, log, path =>
      MachinePaths.VerifyDirectory(path, ProgramAcl, true), null, null, null);
  }

  /// <summary>
  /// Finishes an interrupted program swap; it does nothing for an unregistered product unless the
  /// caller already holds the lock, or when the program folder has no swap residue.
  /// </summary>
  private static void RecoverProgram(MachineIdentity id, string action,
    string mode, bool registered, bool alreadyLocked = false) {
    if (!registered && !alreadyLocked) return;
    if (!ProgramExchange.HasResidue(id.Program)) return;
    // Only normal mode opens the lock here; internal modes and callers already holding it skip it,
    // as a second FileShare.None open would fail.
    using (alreadyLocked || (mode != "normal") ? null :
      new FileStream(id.Lock, FileMode.Open, FileAccess.Read, FileShare.None)) {
      CheckRunning();
      // During remove, a failed journal does not block recovery.
      if (mode == "normal") RequireIdle(id, action == "remove");
      // With no registration and no log folder, progress goes to the console instead of a log
      // file.
      if (!registered && !MachinePaths.Exists(id.ServiceLogs)) {
        ProgramFolders(id, Console.Out).Recover(false);
      } else using (var log = OpenProgramExchangeLog(id, action, mode)) {
        ProgramFolders(id, log).Recover(registered);
      }
    }
  }

  /// <summary>
  /// Builds the new program tree in a staging folder through the callback, then lets
  /// ProgramExchange swap it in; registered tells it whether an existing installation is being
  /// replaced.
  /// </summary>
  private static void ReplaceProgram(MachineIdentity id, string action,
    string mode, bool registered) {
    using (var log = OpenProgramExchangeLog(id, action, mode)) {
      var folders = ProgramFolders(id, log);
      folders.Replace(staged => {
        MachinePaths.EnsureDirectory(staged, ProgramAcl);
        ZipFile.ExtractToDirectory(Path.Combine(Payload, "app.zip"), staged);
        // The archive must contain the executable named after this product, so a package for the
        // other channel is rejected.
        if (!File.Exists(Path.Combine(staged, id.Product + ".exe"))) {
          throw new IOException("The application archive has the wrong channel identity.");
        }
        foreach (var file in new[] { "GatewayLogin.exe",
          "GatewayRemove.exe", "GatewayRemoveWizard.exe" }) {
          File.Copy(Path.Combine(Payload, file),
            Path.Combine(staged, file));
        }
        // Remove the legacy inner launcher identity before arbitrary file ACLs.
        folders.RemoveLegacyLauncher(Path.Combine(staged, "resources",
          "elevate.exe"));
        // Ownership is set on the whole staged tree before individual files are verified, so
        // VerifyFile sees the final owner.
        MachinePaths.SetAdministratorTreeOwner(staged);
        foreach (var file in new[] { id.Product + ".exe", "GatewayLogin.exe",
          "GatewayRemove.exe", "GatewayRemoveWizard.exe" }) {
          MachinePaths.VerifyFile(Path.Combine(staged, file), false);
        }
        var asar = Path.Combine(staged, "resources", "app.asar");
        // app.asar sits one level deeper, so its parents are held while it is verified.
        using (MachinePaths.HoldParents(asar)) {
          MachinePaths.VerifyFile(asar, false);
        }
      }, registered);
    }
  }

  // Copy to the parent volume, then replace after its owner, ACL, and type checks.
  private static void CopyPayload(string file, string destination,
    bool preserveExisting = false) {
    // When the destination exists and must stay usable, it is verified first and a sibling .repair
    // copy is swapped in by File.Replace; the finally removes that copy if the swap did not
    // consume it.
    if (preserveExisting && MachinePaths.Exists(destination)) {
      MachinePaths.VerifyFile(destination, false);
      var temp = destination + "." + Guid.NewGuid().ToString("N") + ".repair";
      try {
        CopyPayload(file, temp);
        File.Replace(temp, destination, null);
      } finally {
        MachinePaths.RemoveFile(temp);
      }
    } else {
      // Otherwise any old file is removed and the payload copied straight to the destination.
      MachinePaths.RemoveFile(destination);
      File.Copy(Path.Combine(Payload, file), destination);
      MachinePaths.SetAdministratorOwner(destination);
      MachinePaths.VerifyFile(destination, false);
    }
  }

  /// <summary>
  /// Writes the three values InstalledVersion later requires, then the uninstall entry with a
  /// silent /S variant; NoModify and NoRepair hide those options.
  /// </summary>
  private static void WriteProduct(RegistryKey machine, MachineIdentity id,
    string version) {
    using (var key = machine.CreateSubKey(id.Key)) {
      key.SetValue("InstallDir", id.Program, RegistryValueKind.String);
      key.SetValue("Channel", id.Channel, RegistryValueKind.String);
      key.SetValue("Version", version, RegistryValueKind.String);
    }
    using (var key = machine.CreateSubKey(id.UninstallKey)) {
      key.SetValue("DisplayName", id.Product);
      key.SetValue("DisplayVersion", version);
      key.SetValue("Publisher", "Bririvan Biosystems Ltd.");
      key.SetValue("InstallLocation", id.Program);
      key.SetValue("DisplayIcon", Services.Quote(id.ProgramExe) + ",0");
      key.SetValue("UninstallString", Services.Quote(id.Uninstaller));
      key.SetValue("QuietUninstallString",
        Services.Quote(id.Uninstaller) + " /S");
      key.SetValue("NoModify", 1, RegistryValueKind.DWord);
      key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }
  }

  /// <summary>
  /// args[6] must be GatewayRemoveWizard.exe inside a folder named the program path plus .remove-
  /// and 32 lowercase hex digits, e.g. .remove-0123456789abcdef0123456789abcdef; the prefix ignores
  /// case but the suffix does not. Folder and file must then pass their checks.
  /// </summary>
  private static void RequireStagedWizard(MachineIdentity id, string wizard) {
    var staged = Path.GetDirectoryName(wizard);
    var prefix = id.Program + ".remove-";
    if (staged == null || !staged.StartsWith(prefix,
      StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(
        staged.Substring(prefix.Length), @"\A[0-9a-f]{32}\z") ||
      !string.Equals(Path.GetFileName(wizard),
        "GatewayRemoveWizard.exe", StringComparison.OrdinalIgnoreCase)) {
      throw new IOException("Start removal through " + id.Uninstaller + ".");
    }
    MachinePaths.VerifyDirectory(staged, ProgramAcl, false);
    MachinePaths.VerifyFile(wizard, false);
  }

  /// <summary>
  /// Returns true only when every cleanup step succeeded; steps before the service deletion throw
  /// and leave the product installed, later failures are collected and reported.
  /// </summary>
  private static bool Remove(RegistryKey machine, MachineIdentity id,
    bool deleteData) {
    // delete-data requires readable metadata for every process, so no gateway can be using the
    // data being removed.
    CheckRunning(deleteData, false);
    RequireIdle(id, true);
    // Decided before anything is deleted: the shared session folder is removed only when the
    // identity built from the channel flag has no registration.
    var removeSession = InstalledVersion(machine,
      new MachineIdentity(id.Channel == "stable")) == null;
    var failures = new List<string>();
    // The lock is held only if it exists, and gateways and the journal are re-checked once it is
    // taken.
    using (MachinePaths.Exists(id.Lock) ? new FileStream(id.Lock,
      FileMode.Open, FileAccess.Read, FileShare.None) : null) {
      CheckRunning(deleteData, false);
      RequireIdle(id, true);
      // Passes alreadyLocked so recovery runs under this lock without reopening it.
      RecoverProgram(id, "remove", "normal", false, true);
      var serviceRegistered = Services.Verify(machine, id);
      var unregistered = false;
      // A registered service cannot be unregistered without the maintenance helper, so removal
      // stops before any change.
      if (serviceRegistered && !MachinePaths.Exists(id.Maintenance)) {
        throw new IOException(id.Maintenance +
          ": maintenance helper missing. Repair the installation before removing it.");
      }
      if (MachinePaths.Exists(id.Maintenance)) {
        MachinePaths.VerifyFile(id.Maintenance, false);
        Services.Run(id.Maintenance, "--unregister", id.ServiceRoot);
        unregistered = true;
      }
      // Service deletion is the last rollback point before irreversible cleanup.
      try {
        RequireIdle(id, true);
        if (serviceRegistered) Services.Stop(id);
        RequireIdle(id, true);
      } catch {
        // If stopping fails or a transaction started, the maintenance registration is restored
        // before rethrowing.
        if (unregistered) Services.Run(id.Maintenance, "--register",
          id.ServiceRoot);
        throw;
      }
      // From here every step is permanent: the service entry, autostart value, shortcuts, program
      // files, service root and product key go in that order.
      if (serviceRegistered) Services.RunSc("delete " + id.Service);
      using (var key = machine.OpenSubKey(AutostartKey, true)) {
        if (key != null) key.DeleteValue(id.Service, false);
      }
      MachineShortcuts.Remove(id);
      RemoveProgramFiles(id);
      MachinePaths.RemoveTree(id.ServiceRoot);
      machine.DeleteSubKeyTree(id.Key, false);
      // The uninstall entry disappears only inside CompleteRemoval, after the program folder is
      // gone.
      CompleteRemoval(machine, id);
      foreach (var path in new[] { id.Update, id.Journal }) {
        RemoveCheckedDataFolder(path, ServiceAcl, failures);
      }
      // Logs, calibration, devices and profile data are only removed for delete-data; each failure
      // is recorded and the rest continue.
      if (deleteData) {
        RemoveCheckedDataFolder(id.ServiceLogs, ServiceAcl, failures);
        RemoveCheckedDataFolder(id.Calibration, DataAcl, failures);
        RemoveCheckedDataFolder(id.Devices, DataAcl, failures);
        try { MachineProfiles.RemoveData(machine, id, failures); } catch (Exception error) {
          failures.Add(error.Message);
        }
      }
    }
    // The session folder is removed after the lock handle is released.
    if (removeSession) {
      RemoveDataFolder(id.Session, failures);
    }
    if (failures.Count > 0) Console.WriteLine(string.Join(Environment.NewLine, failures));
    return failures.Count == 0;
  }

  // Preflight data cleanup separately from installer and service cleanup.
  internal static void RemoveCheckedDataFolder(string path, string acl,
    List<string> failures) {
    // The folder is checked against its ACL before deleting, so one with unexpected permissions is
    // reported and kept rather than removed.
    try {
      MachinePaths.VerifyDirectory(path, acl, true);
      MachinePaths.RemoveTree(path);
    } catch (Exception error) {
      failures.Add(path + ": " + error.Message);
    }
  }

  /// <summary>
  /// Same failure handling as RemoveCheckedDataFolder but without an ACL check.
  /// </summary>
  private static void RemoveDataFolder(string path, List<string> failures) {
    try {
      MachinePaths.RemoveTree(path);
    } catch (Exception error) {
      failures.Add(path + ": " + error.Message);
    }
  }

  /// <summary>
  /// Deletes everything in the program folder except the uninstaller and its wizard, which
  /// CompleteRemoval moves aside last.
  /// </summary>
  private static void RemoveProgramFiles(MachineIdentity id) {
    foreach (var path in Directory.GetFileSystemEntries(id.Program)) {
      if (!string.Equals(path, id.Uninstaller,
          StringComparison.OrdinalIgnoreCase) && !string.Equals(path,
          id.UninstallWizard, StringComparison.OrdinalIgnoreCase)) {
        MachinePaths.RemoveTree(path);
      }
    }
  }

  /// <summary>
  /// Moves both uninstaller images to GUID-named siblings, deletes the program folder, which must
  /// be empty by then, and finally the uninstall entry. Any failure recreates the folder, moves the
  /// images back and rethrows, so the uninstall entry still points at a working uninstaller.
  /// </summary>
  private static void CompleteRemoval(RegistryKey machine, MachineIdentity id) {
    var temporary = id.Program + ".removed-" + Guid.NewGuid().ToString("N");
    var launcher = temporary + "-launcher.exe";
    var wizard = temporary + "-wizard.exe";
    try {
      // The registered process leaves only after both dormant images are aside.
      MachinePaths.RetireLauncher(id.Uninstaller, launcher);
      MachinePaths.RetireLauncher(id.UninstallWizard, wizard);
      Directory.Delete(id.Program);
      machine.DeleteSubKey(id.UninstallKey, false);
    } catch {
      MachinePaths.EnsureDirectory(id.Program, ProgramAcl);
      if (MachinePaths.Exists(wizard)) File.Move(wizard, id.UninstallWizard);
      if (MachinePaths.Exists(launcher)) File.Move(launcher, id.Uninstaller);
      throw;
    }
  }
}
