/*
 * Registers, runs and removes a Task Scheduler task that starts the helper with --recover at boot
 * as SYSTEM, using late-bound COM. Register builds the task through Definition and saves it in the
 * root folder. Queue runs the stored task only after checking its logon type and command.
 * Unregister retries deletion through WaitForRemoval until nothing is queued or running and the
 * sidecar record is terminal, giving up after two minutes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Bririvan.GatewayMachineMaintenance {
    static class RecoveryTask {
        /// <summary>
        /// These values follow the Task Scheduler enumerations for logon type, registration flag,
        /// trigger type, action type and instance policy.
        /// </summary>
        const int ServiceAccount = 5;
        const int CreateOrUpdate = 6;
        const int BootTrigger = 8;
        const int ExecAction = 0;
        const int QueueInstances = 1;
        /// <summary>
        /// Unregister treats this HRESULT as a task that is already gone.
        /// </summary>
        const int FileNotFound = unchecked((int)0x80070002);
        internal static void Register(InstallPaths paths) {
            dynamic scheduler = Connect();
            dynamic definition = Definition(scheduler, paths);
            // The SDDL grants full access only to SYSTEM and built-in Administrators and blocks
            // inherited entries.
            scheduler.GetFolder(@"\").RegisterTaskDefinition(paths.Task, definition, CreateOrUpdate, "SYSTEM", null, ServiceAccount, "D:P(A;;GA;;;SY)(A;;GA;;;BA)");
        }
        internal static dynamic Definition(dynamic connectedScheduler, InstallPaths paths) {
            dynamic definition = connectedScheduler.NewTask(0);
            definition.Principal.UserId = "SYSTEM";
            definition.Principal.LogonType = ServiceAccount;
            definition.Settings.Compatibility = 2;
            definition.Settings.MultipleInstances = QueueInstances;
            // Each run is capped at ten minutes, and a failed run is retried up to three times,
            // one minute apart.
            definition.Settings.DisallowStartIfOnBatteries=false; definition.Settings.StopIfGoingOnBatteries = false; definition.Settings.ExecutionTimeLimit = "PT10M"; definition.Settings.RestartInterval="PT1M"; definition.Settings.RestartCount = 3;
            definition.Triggers.Create(BootTrigger); var action = definition.Actions.Create(ExecAction); action.Path = paths.Helper; action.Arguments = "--recover"; action.WorkingDirectory = paths.ServiceDirectory;
            return definition;
        }
        internal static void Queue(InstallPaths paths) {
            dynamic scheduler = Connect(); dynamic task = scheduler.GetFolder(@"\").GetTask(paths.Task); dynamic definition = task.Definition;
            // Only a definition with exactly one action and service-account logon is run. The path
            // is compared case-insensitively, but the arguments must match exactly.
            if ((int)definition.Actions.Count != 1 || (int)definition.Principal.LogonType != ServiceAccount) throw new InvalidDataException("The recovery task has an unexpected definition.");
            dynamic action = definition.Actions.Item(1); if (!string.Equals((string)action.Path, paths.Helper, StringComparison.OrdinalIgnoreCase) || (string)action.Arguments != "--recover") throw new InvalidDataException("The recovery task has an unexpected command.");
            dynamic run = task.Run(null); if (run == null) throw new IOException("The scheduler did not accept the maintenance run.");
        }
        internal static void Unregister(InstallPaths paths) {
            dynamic scheduler = Connect();
            dynamic folder = scheduler.GetFolder(@"\");
            try { var timer = Stopwatch.StartNew();
                Func<bool> delete = delegate {
                    // If the dispatch lock cannot be taken, this attempt reports false and is
                    // retried later.
                    using (var gate = Program.TryGate(paths, "service-maintenance-dispatch.lock")) { if (gate == null) return false;
                        dynamic registered = folder.GetTask(paths.Task);
                        // State 2 is queued and 4 is running. Either state, or any live instance,
                        // defers deletion.
                        int state = (int)registered.State; if (state == 2 || state == 4 || (int)registered.GetInstances(0).Count != 0) return false;
                        ProtectedFiles.CheckProtectedFile(paths.Sidecar, false); var record = Journal.ReadSidecar(paths.Sidecar); if (record != null && !record.Terminal) return false;
                        folder.DeleteTask(paths.Task, 0); return true;
                } };
                // Attempts repeat every 250 ms. After two minutes the wait returns false,
                // WaitForRemoval throws, and the task stays registered.
                WaitForRemoval(delete, delegate { if (timer.Elapsed >= TimeSpan.FromMinutes(2)) return false; Thread.Sleep(250); return true; });
            } catch (COMException exception) { if (exception.ErrorCode != FileNotFound) throw; }
        }
        /// <summary>
        /// The check runs before any wait, so a task removed on the first try never sleeps.
        /// </summary>
        internal static void WaitForRemoval(Func<bool> removed, Func<bool> wait) {
            while (!removed()) {if (!wait()) throw new IOException("Maintenance has not settled. Recovery registration was retained.");}
        }
        static object Connect() { var type = Type.GetTypeFromProgID("Schedule.Service", true); dynamic scheduler = Activator.CreateInstance(type); scheduler.Connect(); return scheduler; }
    }
}
