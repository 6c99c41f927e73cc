/*
 * Installs and controls a Windows service for a machine identity. Verify checks the service's
 * registry entry, Configure creates or updates the service through sc.exe, and Stop, Start and
 * IsRunning act through ServiceController. Each sc.exe call goes through Run, which throws if the
 * process cannot start, runs past the timeout or exits nonzero.
 */
using System;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
internal static class Services {
	internal static string Quote(string value) { return "\"" + value + "\""; }
	/// <summary>
	/// Returns false when the service key is absent and true when its image path and account match.
	/// A key that exists with other values throws instead of returning false.
	/// </summary>
	internal static bool Verify(RegistryKey machine, MachineIdentity id) {
		using (RegistryKey key = machine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + id.Service)) {
			if (key == null) return false;
			if (!string.Equals(key.GetValue("ImagePath") as string, Quote(id.ServiceExe), StringComparison.OrdinalIgnoreCase) || !string.Equals(key.GetValue("ObjectName") as string, "LocalSystem", StringComparison.OrdinalIgnoreCase)) throw new IOException(key.Name + ": unexpected SCM path or account.");
			return true;
		}
	}
	internal static void Configure(MachineIdentity id, bool exists) {
		// The escaped inner quotes make sc.exe store a quoted ImagePath, which is the form Verify
		// compares against.
		RunSc((exists ? "config " : "create ") + id.Service + " binPath= " + Quote("\\\"" + id.ServiceExe + "\\\"") + " start= delayed-auto obj= LocalSystem DisplayName= " + Quote(id.Display));
		// Restarts after 5, 30 and 120 seconds, and resets the failure count after one day (86400
		// seconds).
		RunSc("failure " + id.Service + " reset= 86400 actions= restart/5000/restart/30000/restart/120000");
		RunSc("failureflag " + id.Service + " 1");
	}
	internal static void Stop(MachineIdentity id) {
		using (ServiceController controller = new ServiceController(id.Service)) {
			if (controller.Status == ServiceControllerStatus.Stopped) return;
			// If a stop is already in progress, it waits for that stop rather than issuing
			// another; the wait throws after 30 seconds.
			if (controller.Status != ServiceControllerStatus.StopPending) controller.Stop();
			controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
		}
	}
	internal static bool IsRunning(MachineIdentity id) {
		// A pending start counts as running.
		using (ServiceController controller = new ServiceController(id.Service)) { ServiceControllerStatus status = controller.Status; return status == ServiceControllerStatus.Running || status == ServiceControllerStatus.StartPending; }
	}
	internal static void Start(MachineIdentity id) {
		using (ServiceController controller = new ServiceController(id.Service)) { controller.Start(); controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30)); }
	}
	/// <summary>
	/// Uses the full system path and runs from the system directory.
	/// </summary>
	internal static void RunSc(string arguments) { string system = Environment.SystemDirectory; Run(Path.Combine(system, "sc.exe"), arguments, system); }
	internal static void Run(string path, string arguments, string workDir) {
		ProcessStartInfo info = new ProcessStartInfo(path, arguments); info.UseShellExecute = false; info.WorkingDirectory = workDir; info.CreateNoWindow = true;
		using (Process process = Process.Start(info)) {
			if (process == null) throw new IOException(path + ": could not start.");
			if (!process.WaitForExit(120000)) {
				// A process still running after two minutes is killed; if the kill fails, the
				// timeout exception carries that error.
				string reason = path + ": did not exit within two minutes."; try { if (!process.HasExited) process.Kill(); } catch (Exception e) { throw new System.TimeoutException(reason + " " + e.Message, e); } throw new System.TimeoutException(reason);
			}
			if (process.ExitCode != 0) throw new IOException(path + ": exit " + process.ExitCode);
		}
	}
}
