/*
 * Creates, repairs and deletes the product's shortcuts in the all-users Start menu folder and on
 * the common desktop, and starts a program through the running desktop shell. Install either
 * builds one shortcut in the scratch folder with a COM shortcut object and copies it into place,
 * or, on later runs, repairs links that already exist. Link-folder work runs while
 * MachinePaths.HoldParents is held, and each COM object is released in a finally block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

internal static class MachineShortcuts
{
    /// <summary>
    /// Runs the launcher with "--setup-start" in the given directory through the Application object
    /// of the shell's desktop window; if no desktop window is found, it throws an IOException.
    /// </summary>
    internal static void StartFromDesktop(string launcher, string directory)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9BA05972-F6A8-11CF-A442-00A0C90A8F39")));
        try
        {
            int window;
            object desktop = 0;
            object missing = Type.Missing;
            // Asks the shell windows collection for the desktop window (class 8) by handle; window
            // receives that window's handle, and zero means no interactive desktop shell is
            // running.
            dynamic found = shell.FindWindowSW(ref desktop, ref missing, 8, out window, 1);
            if (found == null || window == 0) throw new IOException("The interactive Windows desktop is unavailable.");
            try { found.Document.Application.ShellExecute(launcher, "--setup-start", directory, "open", 1); }
            finally { Marshal.FinalReleaseComObject(found); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }
    private static string Menu { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "Bririvan"); } }
    private static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory); } }
    /// <summary>
    /// An empty folder path throws an IOException; otherwise a Product of "X" gives
    /// directory\X.lnk.
    /// </summary>
    private static string Link(string directory, MachineIdentity id) { if (String.IsNullOrEmpty(directory)) throw new IOException("Common shell folder is unavailable."); return Path.Combine(directory, id.Product + ".lnk"); }
    internal static void Install(MachineIdentity id, bool first, bool desktop, string scratch)
    {
        // Later runs only repair existing links, so a link that is missing is not recreated.
        if (!first) { Repair(id, Link(Menu, id), scratch); Repair(id, Link(Desktop, id), scratch); return; }
        // The menu folder is created only when it is absent, and the check and creation happen
        // while its parents are held.
        using (MachinePaths.HoldParents(Menu)) if (!MachinePaths.Exists(Menu)) MachinePaths.CreateProtectedDirectory(Menu, MachinePaths.Rx);
        // One shortcut is saved once and copied to every location, so the menu and desktop copies
        // match.
        string temporary = Path.Combine(scratch, "Gateway.lnk");
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
        try
        {
            dynamic shortcut = shell.CreateShortcut(temporary);
            try { shortcut.TargetPath = id.ProgramExe; shortcut.WorkingDirectory = Environment.SystemDirectory; shortcut.IconLocation = id.ProgramExe + ",0"; shortcut.Save(); }
            finally { Marshal.FinalReleaseComObject(shortcut); }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        Replace(temporary, Link(Menu, id)); if (desktop) Replace(temporary, Link(Desktop, id));
    }
    /// <summary>
    /// Copies an existing link to scratch and edits only the copy. If the edit succeeds, the copy
    /// replaces the link.
    /// </summary>
    private static void Repair(MachineIdentity id, string link, string scratch)
    {
        // IO, access and COM failures are logged and skip only this link; any other exception
        // propagates.
        try
        {
            using (MachinePaths.HoldParents(link))
            {
                if (!MachinePaths.Exists(link)) return;
                // A fresh name keeps the menu and desktop repairs apart in scratch, and CreateNew
                // fails if the file already exists.
                string temporary = Path.Combine(scratch, Guid.NewGuid().ToString("N") + ".lnk");
                try
                {
                    using (var source = MachinePaths.OpenRegularRead(link)) { MachinePaths.VerifyFile(link, true); using (var copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) source.CopyTo(copy); }
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
                    try
                    {
                        dynamic shortcut = shell.CreateShortcut(temporary);
                        try
                        {
                            // Links that target another program, or that already use the system
                            // directory, are left untouched; the finally block still deletes the
                            // copy.
                            if (!string.Equals((string)shortcut.TargetPath, id.ProgramExe, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals((string)shortcut.WorkingDirectory, Environment.SystemDirectory, StringComparison.OrdinalIgnoreCase)) return;
                            shortcut.WorkingDirectory = Environment.SystemDirectory; shortcut.Save();
                        }
                        finally { Marshal.FinalReleaseComObject(shortcut); }
                    }
                    finally { Marshal.FinalReleaseComObject(shell); }
                    // The copy is written only after RemoveFile reports that the old link is gone,
                    // and File.Copy does not overwrite.
                    if (MachinePaths.RemoveFile(link)) File.Copy(temporary, link, false);
                }
                finally { MachinePaths.RemoveFile(temporary); }
            }
        }
        catch (Exception ex) { if (!(ex is IOException || ex is UnauthorizedAccessException || ex is COMException)) throw; Console.WriteLine(link + ": shortcut repair skipped: " + ex.Message); }
    }
    private static void Replace(string temporary, string link)
    { using (MachinePaths.HoldParents(link)) { MachinePaths.RemoveFile(link); File.Copy(temporary, link, false); } }
    internal static void Remove(MachineIdentity id)
    { MachinePaths.RemoveFile(Link(Menu, id)); MachinePaths.RemoveFile(Link(Desktop, id)); }
}
