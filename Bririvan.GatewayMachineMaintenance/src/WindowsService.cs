/*
 * Drives one Windows service through the Service Control Manager, after the constructor checks its
 * registry entry against a fixed executable and account. Stop passes live SCM queries, waits, stop
 * requests and process termination to StopCore as delegates, so its decision logic can also run
 * without a real service. For a failed candidate, StopCore may kill the process directly, but
 * TerminateCandidate first confirms the process ID and image path. StartVerified reports success
 * only once the same process has stayed running for five seconds. The service handle opened in the
 * constructor serves every call until Dispose closes it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using System.Threading;

namespace Bririvan.GatewayMachineMaintenance
{
    internal sealed class WindowsService : IDisposable
    {
        private const uint Stopped = 1, Running = 4, StopPending = 3, StartPending = 2;
        private const uint StopControl = 1;
        private readonly IntPtr service;
        private readonly string executable;
        /// <summary>
        /// Bounds each wait in this class: state polling in WaitWhile, the process exit wait and
        /// the SCM poll after a kill.
        /// </summary>
        private readonly TimeSpan timeout=TimeSpan.FromSeconds(30);
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machine,string database,uint access);
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr manager,string name,uint access);
        [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool QueryServiceStatusEx(IntPtr service,int infoLevel,out Status status,int size,out int needed);
        [DllImport("advapi32.dll",SetLastError=true)]
        private static extern bool ControlService(IntPtr service,uint control,out ServiceStatus status);
        [DllImport("advapi32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        private static extern bool StartService(IntPtr service,int argumentCount,IntPtr arguments);
        [DllImport("advapi32.dll")]
        private static extern bool CloseServiceHandle(IntPtr handle);
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern IntPtr OpenProcess(uint access,bool inherit,uint processId);
        [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process,int flags,StringBuilder path,ref int length);
        [DllImport("kernel32.dll",SetLastError=true)]
        private static extern bool TerminateProcess(IntPtr process,uint exitCode);
        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle,uint milliseconds);
        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);
        internal WindowsService(string name,string executable) {
            this.executable = executable;
            using (RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name)) {
                // Refuses the service unless ImagePath, read without expanding environment names,
                // equals the executable wrapped in double quotes (case ignored), the account is
                // LocalSystem and Type is 16. This check runs before any SCM handle is opened.
                if (key == null || !string.Equals(key.GetValue("ImagePath",null,RegistryValueOptions.DoNotExpandEnvironmentNames) as string,"\"" + executable + "\"",StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(key.GetValue("ObjectName") as string,"LocalSystem",StringComparison.OrdinalIgnoreCase) || !object.Equals(key.GetValue("Type"),16)) {
                    throw new InvalidDataException("The SCM service does not match the fixed LocalSystem image: "+name);
                }
            }
            IntPtr manager=OpenSCManager(null,null,1);
            if(manager==IntPtr.Zero) throw Error("OpenSCManager");
            // The manager handle is needed only to open the service, so it is closed at once; the
            // service handle stays owned by this instance until Dispose.
            try { service=OpenService(manager,name,0x34); if(service==IntPtr.Zero) throw Error("OpenService"); }
            finally { CloseServiceHandle(manager); }
        }
        internal void Stop(bool failedCandidate) {
            StopCore(failedCandidate,
                () => Query(),
                wait => WaitWhile(wait),
                () => ControlService(service,StopControl,out ServiceStatus unused) ? 0 : Marshal.GetLastWin32Error(),
                expected => TerminateCandidate(expected));
        }
        /// <summary>
        /// A normal stop waits out StartPending, throws if the service is still starting, then asks
        /// it to stop; a failed candidate skips that wait. Example: a failed candidate that is
        /// Running with ControlsAccepted 0 is killed without any stop request.
        /// </summary>
        internal static void StopCore(bool failedCandidate,Func<Status> query,Func<uint,Status> waitWhile,Func<int> requestStop,Action<Status> terminate) {
            Status state=query();
            if(state.State==StartPending && !failedCandidate) { state=waitWhile(StartPending); if(state.State==StartPending) throw new IOException("The previous service is still starting."); }
            if(failedCandidate && (state.State==StartPending || (state.State==Running && (state.ControlsAccepted&1)==0))) { terminate(state); }
            else if(state.State!=Stopped && state.State!=StopPending) {
                int error=requestStop();
                // For a failed candidate, these two errors lead to a fresh query, and the process
                // is killed unless it now reports Stopped or StopPending.
                if(failedCandidate && (error==1052 || error==1061)) {
                    state=query();
                    if(state.State!=Stopped && state.State!=StopPending) terminate(state);
                }
                else if(error!=0 && error!=1062) throw new Win32Exception(error,"Could not request service stop.");
            }
            // Every path must end in a finished stop: a failed candidate still StopPending after
            // the timeout is killed, and anything other than Stopped at the end throws.
            state=waitWhile(StopPending);
            if(state.State==StopPending && failedCandidate) terminate(state);
            if(query().State!=Stopped) throw new IOException("SCM did not report the service stopped.");
        }
        /// <summary>
        /// Kills the process only if the process opened from the snapshot's ID is still the one SCM
        /// reports and its full image path equals the executable. If SCM reports Stopped at any
        /// check, it returns without error.
        /// </summary>
        private void TerminateCandidate(Status expected){
            IntPtr process=OpenProcess(0x101001,false,expected.ProcessId);
            if(process==IntPtr.Zero){ if(Query().State==Stopped)return; throw Error("OpenProcess"); }
            try{
                StringBuilder path=new StringBuilder(32768); int length=path.Capacity;
                Status current=Query();
                if(current.State==Stopped)return;
                if(current.ProcessId!=expected.ProcessId || !QueryFullProcessImageName(process,0,path,ref length) || !string.Equals(path.ToString(),executable,StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Unable to identify the failed candidate service process.");
                // Re-reads SCM just before the kill to narrow the window in which the service
                // could stop or move to another process.
                current=Query();
                if(current.State==Stopped)return;
                if(current.ProcessId!=expected.ProcessId) throw new IOException("SCM changed running service process before termination.");
                // A failed terminate is ignored when the handle is already signalled, meaning the
                // process has already exited.
                if(!TerminateProcess(process,1) && WaitForSingleObject(process,0)!=0) throw Error("TerminateProcess");
                // Waits up to 30000 ms for the process to exit, then polls SCM every 100 ms until
                // it reports Stopped or the timeout runs out again.
                if(WaitForSingleObject(process,checked((uint)timeout.TotalMilliseconds))!=0) throw new IOException("The pending service process did not exit.");
                Stopwatch watch=Stopwatch.StartNew();
                while(Query().State!=Stopped && watch.Elapsed<timeout)Thread.Sleep(100);
                if(Query().State!=Stopped)throw new IOException("SCM did not report the failed candidate stopped.");
            } finally { CloseHandle(process); }
        }
        /// <summary>
        /// Returns false instead of throwing when the start fails; start error 1056 is tolerated,
        /// and a service that is already Running skips the start call. Success needs Running with a
        /// nonzero process ID that stays unchanged through five seconds of 100 ms polls.
        /// </summary>
        internal bool StartVerified(){
            Status state=Query(); if(state.State==StopPending)state=WaitWhile(StopPending);
            if(state.State==Stopped && !StartService(service,0,IntPtr.Zero)){int error=Marshal.GetLastWin32Error();if(error!=1056)return false;}
            state=WaitWhile(StartPending);
            if(state.State!=Running || state.ProcessId==0)return false;
            uint processId=state.ProcessId; Stopwatch stable=Stopwatch.StartNew();
            while(stable.Elapsed<TimeSpan.FromSeconds(5)){
                Thread.Sleep(100); state=Query();
                if(state.State!=Running || state.ProcessId!=processId)return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the last status even if it is still in the waited state after the timeout, so
        /// callers must check State themselves.
        /// </summary>
        private Status WaitWhile(uint waiting){
            Stopwatch watch=Stopwatch.StartNew();
            Status state=Query();
            while(state.State==waiting && watch.Elapsed<timeout){ Thread.Sleep(100); state=Query(); }
            return state;
        }
        private Status Query(){ Status status; int needed; if(!QueryServiceStatusEx(service,0,out status,Marshal.SizeOf(typeof(Status)),out needed))throw Error("QueryServiceStatusEx"); return status; }
        /// <summary>
        /// Must be called straight after the failed native call, because it reads the thread's last
        /// Win32 error.
        /// </summary>
        private static Win32Exception Error(string operation){return new Win32Exception(Marshal.GetLastWin32Error(),operation+" failed.");}
        private struct ServiceStatus { internal uint ServiceType,State,ControlsAccepted,Win32ExitCode,ServiceSpecificExitCode,CheckPoint,WaitHint; }
        /// <summary>
        /// Field order must match the native record that QueryServiceStatusEx fills, whose size
        /// comes from Marshal.SizeOf; reordering the fields would corrupt every read.
        /// </summary>
        internal struct Status { internal uint ServiceType,State,ControlsAccepted,Win32ExitCode,ServiceSpecificExitCode,CheckPoint,WaitHint,ProcessId,Flags; }
        /// <summary>
        /// Closes the service handle opened in the constructor.
        /// </summary>
        public void Dispose() { CloseServiceHandle(service); }
    }
}
