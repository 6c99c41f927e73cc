using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;
using Bririvan.GatewayUpdateGuardian;

namespace Bririvan.GatewayMachineService {
    /// <summary>
    /// Verify either returns normally, meaning both the Authenticode check and the pin matched, or
    /// throws; there is no false result.
    /// </summary>
    static class SignedImage {
        /// <summary>
        /// The standard Authenticode generic-verify policy action passed to WinVerifyTrust.
        /// </summary>
        static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr window, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct TrustFile { public int Size; public string Path; public IntPtr Handle, Subject; }
        /// <summary>
        /// Fields follow the WINTRUST_DATA order, and Size comes from Marshal.SizeOf, so the value
        /// matches the layout on both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TrustData { public int Size; public IntPtr Policy, Sip; public int Ui, Revocation, Choice; public IntPtr File; public int StateAction; public IntPtr State, Url; public int Provider, UiContext; public IntPtr Signature; }

        /// <summary>
        /// Authenticode check of the file with its whole chain, then the signer certificate's
        /// SHA-256 against the pin.
        /// </summary>
        internal static void Verify(string path, string pin) {
            // TrustData holds only a pointer to the file info, so the struct is marshalled into
            // unmanaged memory that stays allocated until the call returns.
            var file = new TrustFile { Size = Marshal.SizeOf(typeof(TrustFile)), Path = path };
            IntPtr pointer = Marshal.AllocHGlobal(file.Size);
            try {
                // fDeleteOld is false because the block is freshly allocated and holds no earlier
                // strings to free.
                Marshal.StructureToPtr(file, pointer, false);
                // No UI (2), revocation checked for the whole chain (1), a file (1).
                var data = new TrustData { Size = Marshal.SizeOf(typeof(TrustData)), Ui = 2, Revocation = 1, Choice = 1, File = pointer };
                // A window handle of -1 means there is no interactive user to prompt, which
                // matches the no-UI choice.
                int result = WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, ref data);
                // Any nonzero result, such as an unsigned file, a bad signature or a revoked
                // chain, is thrown with that code, and the pin is never checked.
                if (result != 0) throw new CryptographicException(result);
            } finally { Marshal.DestroyStructure(pointer, typeof(TrustFile)); Marshal.FreeHGlobal(pointer); }
            // The signer is read only after the chain check passed. The pin is compared against
            // the hex SHA-256 of the certificate's DER bytes, not against its thumbprint.
            using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
            using (var sha = SHA256.Create())
                if (!Package.SameHash(Package.Hex(sha.ComputeHash(signer.RawData)), pin)) throw new CryptographicException("The signer is not the pinned certificate: " + path);
        }
    }

    /// <summary>
    /// A job object holding a started process and every process it starts.
    /// </summary>
    sealed class JobProcessGroup : IDisposable {
        /// <summary>
        /// Started owns both handles. Disposing it closes the process handle and then the job, and
        /// with killOnClose that ends everything still in the group.
        /// </summary>
        internal sealed class Started : IDisposable {
            internal JobProcessGroup Group;
            internal SafeWaitHandle ProcessHandle;
            public void Dispose() { ProcessHandle.Dispose(); Group.Dispose(); }
        }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfo { public int Size; public string Reserved, Desktop, Title; public int X, Y, Width, Height, Columns, Rows, Fill, Flags; public short Show, Reserved2; public IntPtr Reserved3, Input, Output, Error; }
        /// <summary>
        /// CreateProcess returns two open handles; both are wrapped in SafeWaitHandle right after
        /// the call so they are always closed.
        /// </summary>
        struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }
        /// <summary>
        /// Active is the number of processes currently in the job; WaitForEmpty relies on it
        /// reaching 0.
        /// </summary>
        struct Accounting { public long User, Kernel, PeriodUser, PeriodKernel; public int PageFaults, Total, Active, Terminated; }
        struct ExtendedLimit {
            public long ProcessTime, JobTime; public int Flags; public UIntPtr MinimumWorkingSet, MaximumWorkingSet; public int ActiveLimit; public UIntPtr Affinity; public int Priority, Scheduling;
            public ulong Reads, Writes, Others, ReadBytes, WriteBytes, OtherBytes; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
        }
        /// <summary>
        /// On failure the handle comes back invalid rather than as an exception; Launch checks
        /// IsInvalid right away.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeWaitHandle CreateJobObject(IntPtr security, string name);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(SafeWaitHandle job, int type, ref ExtendedLimit limit, int size);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool QueryInformationJobObject(SafeWaitHandle job, int type, out Accounting accounting, int size, IntPtr returned);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(SafeWaitHandle job, SafeWaitHandle process);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateJobObject(SafeWaitHandle job, uint code);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool IsProcessInJob(SafeHandle process, SafeWaitHandle job, out bool result);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateProcess(SafeWaitHandle process, uint code);
        [DllImport("kernel32.dll", SetLastError = true)] static extern int ResumeThread(SafeWaitHandle thread);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(SafeWaitHandle process, out uint code);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcess(string application, StringBuilder command, IntPtr process, IntPtr thread, bool inherit, int flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CreateProcessAsUser(IntPtr token, string application, StringBuilder command, IntPtr process, IntPtr thread, bool inherit, int flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
        readonly SafeWaitHandle job;
        JobProcessGroup(SafeWaitHandle job) { this.job = job; }

        /// <summary>
        /// killOnClose ends whatever is left in the group when its handle closes; hidden gives the
        /// process no console window. With a user token the process starts on that user's desktop.
        /// </summary>
        internal static Started Launch(string path, string arguments, string jobName, bool killOnClose, bool hidden, IntPtr token = default(IntPtr), IntPtr environment = default(IntPtr)) {
            var group = new JobProcessGroup(CreateJobObject(IntPtr.Zero, jobName));
            try {
                // With no argument, Win32Exception reads the last error left by CreateJobObject.
                if (group.job.IsInvalid) throw new Win32Exception();
                group.Limit(killOnClose);
                // The interactive desktop is named only for a user token. Without one, the child
                // uses the caller's desktop.
                var startup = new StartupInfo { Size = Marshal.SizeOf(typeof(StartupInfo)), Desktop = token == IntPtr.Zero ? null : @"winsta0\default" };
                // Suspended (4) until it is in the job, so nothing it starts can escape the group;
                // 0x400 is a Unicode environment and 0x08000000 no window.
                int flags = 0x4 | 0x400 | (hidden ? 0x08000000 : 0);
                // The path is quoted so a space in it is not split into arguments. For example,
                // C:\A B\x.exe with "--update-health" gives "\"C:\A B\x.exe\" --update-health".
                var command = new StringBuilder("\"" + path + "\" " + arguments);
                ProcessInformation started;
                // No handles are inherited, and the working directory is the system folder instead
                // of the caller's.
                if (!(token == IntPtr.Zero ? CreateProcess(path, command, IntPtr.Zero, IntPtr.Zero, false, flags, environment, Environment.SystemDirectory, ref startup, out started)
                    : CreateProcessAsUser(token, path, command, IntPtr.Zero, IntPtr.Zero, false, flags, environment, Environment.SystemDirectory, ref startup, out started))) throw new Win32Exception();
                var process = new SafeWaitHandle(started.Process, true);
                using (var thread = new SafeWaitHandle(started.Thread, true)) {
                    // The exception is built before TerminateProcess so it carries the error of
                    // the failed assign or resume. The still-suspended process is ended because it
                    // is not held by the job.
                    if (!group.Assign(process) || ResumeThread(thread) == -1) { var error = new Win32Exception(); TerminateProcess(process, 1); process.Dispose(); throw error; }
                }
                // From here Started owns the group. The catch disposes it only when a step before
                // this fails.
                return new Started { Group = group, ProcessHandle = process };
            } catch { group.Dispose(); throw; }
        }
        bool Assign(SafeWaitHandle process) { return AssignProcessToJobObject(job, process); }
        internal void Limit(bool killOnClose) {
            // 0x2000 is kill-on-job-close. Passing false clears it, so processes outlive the job
            // handle.
            var limit = new ExtendedLimit { Flags = killOnClose ? 0x2000 : 0 };
            // Class 9 is the extended limit information, so the struct size must match
            // ExtendedLimit exactly.
            if (!SetInformationJobObject(job, 9, ref limit, Marshal.SizeOf(typeof(ExtendedLimit)))) throw new Win32Exception();
        }
        /// <summary>
        /// Polls every 100 ms. A zero timeout checks once: with one live process, TimeSpan.Zero
        /// returns false immediately.
        /// </summary>
        internal bool WaitForEmpty(TimeSpan timeout) {
            var clock = Stopwatch.StartNew();
            while (Active() != 0) { if (clock.Elapsed >= timeout) return false; Thread.Sleep(100); }
            return true;
        }
        /// <summary>
        /// Class 1 is the basic accounting information.
        /// </summary>
        int Active() { Accounting accounting; if (!QueryInformationJobObject(job, 1, out accounting, Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero)) throw new Win32Exception(); return accounting.Active; }
        internal void TerminateAll(uint code) { if (!TerminateJobObject(job, code)) throw new Win32Exception(); }
        internal bool Contains(SafeHandle process) { bool result; if (!IsProcessInJob(process, job, out result)) throw new Win32Exception(); return result; }
        /// <summary>
        /// While the process is still running, the code returned is 259 (STILL_ACTIVE), not a real
        /// exit code.
        /// </summary>
        internal static uint ExitCode(SafeWaitHandle process) { uint code; if (!GetExitCodeProcess(process, out code)) throw new Win32Exception(); return code; }
        public void Dispose() { job.Dispose(); }
    }

    /// <summary>
    /// GatewayLogin.exe --update-health in the signed-in user's session, in a job of its own, so
    /// only processes of that run can confirm the update.
    /// </summary>
    sealed class SessionHealthRun : IHealthRun {
        [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll")] static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);
        readonly JobProcessGroup.Started run;
        bool kept;
        SessionHealthRun(JobProcessGroup.Started run) { this.run = run; }

        /// <summary>
        /// Both images are checked against the pin and the product version is matched before any
        /// user token is taken. beforeLaunch runs only once the environment block exists, just
        /// before the process starts.
        /// </summary>
        internal static IHealthRun Launch(MachineIdentity identity, string program, string version, string pin, Action beforeLaunch) {
            string login = Path.Combine(program, "GatewayLogin.exe"), product = Path.Combine(program, identity.Product + ".exe");
            SignedImage.Verify(login, pin); SignedImage.Verify(product, pin);
            if (!ArtifactVerifier.SameNumericVersion(FileVersionInfo.GetVersionInfo(product).ProductVersion, version)) throw new InvalidDataException("The installed gateway is not the version under trial.");
            IntPtr token, environment;
            // This throws when no user is signed in on the console session.
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out token)) throw new Win32Exception();
            try {
                if (!CreateEnvironmentBlock(out environment, token, false)) throw new Win32Exception();
                try {
                    beforeLaunch();
                    // The random job name under Local\ gives every run a job of its own, so no
                    // earlier run's job can be opened under it. The token and environment are
                    // released once the process has started.
                    return new SessionHealthRun(JobProcessGroup.Launch(login, "--update-health", @"Local\" + identity.Service + "-health-" + Guid.NewGuid().ToString("N"), true, false, token, environment));
                } finally { DestroyEnvironmentBlock(environment); }
            } finally { CloseHandle(token); }
        }
        /// <summary>
        /// A single poll; true while at least one process of the run is still in its job.
        /// </summary>
        public bool Alive { get { return !run.Group.WaitForEmpty(TimeSpan.Zero); } }
        /// <summary>
        /// A client is accepted only if its process is in this run's job, including children
        /// started by the health run.
        /// </summary>
        public bool Accepts(ClientProcess client) { return run.Group.Contains(client.Handle); }
        /// <summary>
        /// Clearing kill-on-close lets the processes outlive the job handle, and kept makes Dispose
        /// skip TerminateAll.
        /// </summary>
        public void KeepProcesses() { run.Group.Limit(false); kept = true; }
        /// <summary>
        /// The group handle is closed even if TerminateAll throws.
        /// </summary>
        public void Dispose() { try { if (!kept) run.Group.TerminateAll(1); } finally { run.Dispose(); } }
    }

    /// <summary>
    /// The process at the other end of a request, held open so its id cannot pass to another
    /// process while the service keeps it.
    /// </summary>
    sealed class ClientProcess : IDisposable {
        readonly Process process;
        /// <summary>
        /// The creator holds the first reference. Each Retain must be matched by one Dispose, and
        /// the process is released only at zero.
        /// </summary>
        int references = 1;
        internal readonly uint Id, Session;
        internal readonly long Started;
        internal readonly string Sid;
        internal readonly SafeHandle Handle;
        /// <summary>
        /// Id, session and start time are read once here. The UTC file time tells apart two
        /// processes that reuse the same id.
        /// </summary>
        internal ClientProcess(Process process, string sid) {
            this.process = process; Sid = sid; Handle = process.SafeHandle;
            Id = (uint)process.Id; Session = (uint)process.SessionId; Started = process.StartTime.ToFileTimeUtc();
        }
        internal bool Alive { get { return !process.HasExited; } }
        internal ClientProcess Retain() { Interlocked.Increment(ref references); return this; }
        public void Dispose() { if (Interlocked.Decrement(ref references) == 0) process.Dispose(); }
    }
}
