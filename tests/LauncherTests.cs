/*
 * Checks two launchers: how the login launcher picks the argument it passes on from the
 * command-line arguments and a stored preference, and how the remove launcher refuses arguments
 * and runs an uninstall wizard script under a time limit.
 */
extern alias Login;
extern alias Remove;
using System;
using System.IO;
using System.Reflection;
using Xunit;
using GatewayLogin = Login::GatewayLogin;
using GatewayRemove = Remove::GatewayRemove;

public class LauncherTests {
    /// <summary>
    /// With no arguments, only an integer 1 or null gives --autostart. Integer 0 and the string "1"
    /// give null.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--update-health" }, null, "--update-health")]
    [InlineData(new[] { "--setup-start" }, 0, "")]
    [InlineData(new[] { "--autostart" }, null, null)]
    [InlineData(new string[0], null, "--autostart")]
    [InlineData(new string[0], 1, "--autostart")]
    [InlineData(new string[0], 0, null)]
    [InlineData(new string[0], "1", null)]
    public void LoginLaunchArgument(string[] arguments, object preference, string expected) {
        Assert.Equal(expected, GatewayLogin.LaunchArgument(arguments, preference));
    }

    [Theory]
    [InlineData("--delete-app-data")]
    [InlineData("/s")]
    [InlineData("/S", "/S")]
    public void RemoveRefusesOtherArgumentsWith87(params string[] arguments) {
        Assert.Equal(87, typeof(GatewayRemove).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { arguments }));
    }

    static string Wizard(string body) {
        string path = Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid().ToString("N") + ".sh");
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
        return path;
    }

    [Fact]
    public void WizardGetsTheInstallRootAndItsExitCodeIsReturned() {
        // The script writes its arguments to a file and exits with 7, so the test can check both
        // the passed arguments and the returned exit code.
        string output = Path.GetTempFileName(), wizard = Wizard("echo \"$@\" > " + output + "; exit 7");
        bool exited;
        Assert.Equal(7, GatewayRemove.RunWizard(wizard, "/opt/Bririvan Master Gateway", true, 10000, out exited));
        Assert.True(exited);
        Assert.Equal("/S _?=/opt/Bririvan Master Gateway", File.ReadAllText(output).Trim());
    }

    [Fact]
    public void WizardTimeoutGives1460AndNotExited() {
        bool exited;
        // sleep 3 outlasts the 100 ms limit, so the result is 1460 and exited is false.
        Assert.Equal(1460, GatewayRemove.RunWizard(Wizard("sleep 3"), "/tmp", false, 100, out exited));
        Assert.False(exited);
    }
}
