/*
 * Decides whether and how to start the gateway program for the signed-in user, and returns a
 * numeric exit code for the outcome. Main first requires an unelevated interactive token, then
 * checks that its own folder is the expected install folder for the stable or QA channel. It then
 * maps the arguments, plus the per-user Autostart registry value when there are none, to one
 * launch argument. Autostart launches are serialized by a per-session mutex and skipped when the
 * program already runs in this session. Only update-health launches wait, and they pass the
 * child's exit code through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal static class GatewayLogin
{
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(SafeAccessTokenHandle token, int informationClass, out int value, int length, out int returned);

    /// <summary>
    /// Returns null to mean nothing should be launched; an empty string means launch with no
    /// arguments. With no arguments, autostart is on when the value is missing or the int 1, so
    /// null gives "--autostart" while 0 or the string "1" gives null.
    /// </summary>
    internal static string LaunchArgument(string[] arguments, object preference)
    {
        if (arguments.Length == 1 && arguments[0] == "--update-health") return "--update-health";
        if (arguments.Length == 1 && arguments[0] == "--setup-start") return string.Empty;
        if (arguments.Length != 0) return null;
        return !(preference != null && (!(preference is int) || (int)preference != 1)) ? "--autostart" : null;
    }

    private static int Main(string[] args)
    {
        try
        {
            if (!HasInteractiveUserToken()) return 5;
            var directory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            var product = Path.GetFileName(directory);
            var channel = MachineIdentity.FromProduct(product);
            // An unknown folder name makes FromProduct throw, which ends as exit code 3 through
            // the catch below.
            if (!string.Equals(directory, channel.Program, StringComparison.OrdinalIgnoreCase)) return 2;
            object preference = null;
            if (args.Length == 0)
                using (var hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                using (var key = hkcu.OpenSubKey(channel.Key)) if (key != null) preference = key.GetValue("Autostart");
            var argument = LaunchArgument(args, preference);
            // No arguments with autostart turned off is a normal exit, while unrecognized
            // arguments give 2.
            if (argument == null) return args.Length == 0 ? 0 : 2;
            if (argument == "--autostart")
            {
                bool ownsLogin;
                // The Local prefix scopes the mutex to this session, so a second autostart in the
                // same session exits with 0.
                using (var login = new Mutex(true, "Local\\" + channel.Service + "-Login", out ownsLogin))
                {
                    if (!ownsLogin) return 0;
                    try { return RunningInCurrentSession(product) ? 0 : Launch(channel, argument); } finally { login.ReleaseMutex(); }
                }
            }
            return Launch(channel, argument);
        }
        catch (Exception) { return 3; }
    }

    private static bool RunningInCurrentSession(string product)
    {
        int session;
        using (var current = Process.GetCurrentProcess()) session = current.SessionId;
        // Matches by product name, which is also the exe's file name without extension.
        var processes = Process.GetProcessesByName(product);
        try { return processes.Any(process => process.SessionId == session); }
        finally { foreach (var process in processes) process.Dispose(); }
    }

    private static int Launch(MachineIdentity channel, string argument)
    {
        // The working directory is the system folder, not the install folder.
        using (var app = Process.Start(new ProcessStartInfo(channel.ProgramExe, argument)
        {
            WorkingDirectory = Environment.SystemDirectory,
            UseShellExecute = false
        }))
        {
            if (app == null) return 3;
            if (argument != "--update-health") return 0;
            app.WaitForExit();
            return app.ExitCode;
        }
    }

    internal static bool HasInteractiveUserToken()
    {
        using (var process = Process.GetCurrentProcess())
        using (var identity = WindowsIdentity.GetCurrent())
        {
            var principal = new WindowsPrincipal(identity);
            int elevation;
            int length;
            // Session 0 and the SYSTEM account are rejected, and the token must hold the
            // interactive SID and report zero for information class 20, the elevation flag.
            return process.SessionId > 0 && !identity.IsSystem &&
                principal.IsInRole(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null)) &&
                GetTokenInformation(identity.AccessToken, 20, out elevation, sizeof(int), out length) && elevation == 0;
        }
    }
}
