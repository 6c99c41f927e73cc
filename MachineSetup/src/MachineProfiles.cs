/*
 * Manages per-user state for the product described by a MachineIdentity. It writes the current
 * session user's autostart DWORD. On removal it walks the machine's ProfileList and deletes each
 * loaded profile's roaming data folder and autostart value. Profiles whose hive is not loaded are
 * skipped, and a hive holding a legacy Gateway uninstall entry in either registry view is kept and
 * reported. Failures go into a list the caller supplies, so one bad profile does not stop the
 * others, and all registry access goes through native open and create calls that reject registry
 * symbolic links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

internal static class MachineProfiles
{
    #region Interactive user preference

    // Records the tray autostart choice of the user signed in to the current session as the
    // DWORD value `Autostart` under that user's Software\Bririvan\<data name> key.

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int field, out IntPtr data, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    internal static void SetInteractivePreference(MachineIdentity id, int choice)
    {
        // The session of this process picks the user: field 5 is read as the account name and
        // field 7 as its domain, and together they resolve to the SID that names the user's hive
        // under HKEY_USERS.
        int session = System.Diagnostics.Process.GetCurrentProcess().SessionId;
        string userName = SessionString(session, 5);
        // An empty name means nobody is signed in to this session, so nothing is written.
        if (string.IsNullOrEmpty(userName)) throw new IOException("No interactive user for the autostart choice.");
        string domain = SessionString(session, 7);
        var account = new NTAccount(domain, userName);
        string sid = account.Translate(typeof(SecurityIdentifier)).Value;
        // The hive exists only while the user's profile is loaded, and opening it here never
        // creates one.
        using (RegistryKey hive = OpenChild(Registry.Users, sid, false)) {
            if (hive == null) throw new IOException("Autostart: the session user's registry hive is unavailable.");
            // Software and the vendor key are created if absent but opened with read and
            // create-subkey rights only; the product key alone is writable, which SetValue needs.
            using (RegistryKey software = OpenOrCreate(hive, "Software", false))
            using (RegistryKey vendor = OpenOrCreate(software, "Bririvan", false))
            using (RegistryKey product = OpenOrCreate(vendor, id.DataName, true))
                product.SetValue("Autostart", choice, RegistryValueKind.DWord);
        }
    }

    private static string SessionString(int session, int field)
    {
        IntPtr data;
        int bytes;
        // On failure the Win32 error becomes the exception; on success the buffer is native memory
        // owned by the caller, and it is freed even if string conversion throws.
        if (!WTSQuerySessionInformation(IntPtr.Zero, session, field, out data, out bytes))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try { return Marshal.PtrToStringUni(data); }
        finally { WTSFreeMemory(data); }
    }

    #endregion

    #region Per-user data

    // Removes the per-user data from every local and Azure AD profile listed on the machine.
    // A profile that still holds a legacy Gateway registration is preserved and reported.
    internal static void RemoveData(RegistryKey machine, MachineIdentity id, List<string> failures)
    {
        using (RegistryKey profiles = machine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList")) {
            if (profiles == null) { failures.Add("ProfileList: unavailable."); return; }
            foreach (string sid in profiles.GetSubKeyNames()) {
                // Only SIDs with prefix S-1-5-21 or S-1-12-1 followed by exactly four numeric
                // parts pass: S-1-5-21-1-2-3-1001 is processed, while S-1-5-18 or
                // S-1-5-21-1-2-3-1001.bak is skipped.
                if (!Regex.IsMatch(sid, @"^S-1-(?:5-21|12-1)(?:-\d+){4}$")) continue;
                using (RegistryKey child = profiles.OpenSubKey(sid)) {
                    string root = child == null ? null : child.GetValue("ProfileImagePath") as string;
                    if (string.IsNullOrEmpty(root)) { failures.Add(sid + ": profile path is unavailable."); continue; }
                    // An exception from one profile is recorded by its message, and the loop
                    // continues with the next SID.
                    try { RemoveProfileData(sid, root, id, failures); }
                    catch (Exception e) { failures.Add(e.Message); }
                }
            }
        }
    }

    private static void Remove(string path, List<string> failures)
    {
        // Errors are recorded with their path, so the caller sees each path that could not be
        // removed.
        try { MachinePaths.RemoveTree(path); } catch (Exception e) { failures.Add(path + ": " + e.Message); }
    }

    internal static void RemoveProfileData(string sid, string root, MachineIdentity id, List<string> failures)
    {
        using (RegistryKey hive = OpenChild(Registry.Users, sid, false)) {
            // With no loaded hive, neither files nor registry values are touched for this profile.
            if (hive == null) { SkipSignedOutProfile(sid); return; }
            // The legacy check runs before any deletion, so a preserved profile keeps both its
            // folder and its autostart value.
            if (HasLegacyGateway(hive, id)) {
                failures.Add(sid + ": preserved legacy Gateway profile for " + id.Product + ".");
                return;
            }
            string profile = Path.Combine(root, "AppData", "Roaming", id.Profile);
            // On the stable channel the shared connect-clients cache is kept.
            if (id.Channel == "stable") RemoveProfileExceptSharedConnectCache(profile, failures);
            else Remove(profile, failures);
            // Runs after the folder removal even when that removal recorded failures.
            DeletePreference(hive, id);
        }
    }

    internal static void RemoveProfileExceptSharedConnectCache(string profile, List<string> failures)
    {
        // The parent handles from HoldParents stay open across the listing and the per-entry
        // removals, and they are released before the whole-profile fallback below.
        using (MachinePaths.ParentHandles parents = MachinePaths.HoldParents(
            Path.Combine(profile, "connect-clients"))) {
            if (Directory.Exists(profile)) {
                string[] entries = Directory.GetFileSystemEntries(profile);
                // The comparison ignores case, so a folder named Connect-Clients is also kept.
                if (entries.Any(entry => Path.GetFileName(entry).Equals(
                    "connect-clients", StringComparison.OrdinalIgnoreCase))) {
                    foreach (string entry in entries)
                        if (!Path.GetFileName(entry).Equals(
                            "connect-clients", StringComparison.OrdinalIgnoreCase))
                            Remove(entry, failures);
                    // Returning here keeps both the cache and the profile folder itself.
                    return;
                }
            }
        }
        // Reached when the profile folder is missing or holds no connect-clients entry; the whole
        // folder is then removed.
        Remove(profile, failures);
    }

    // Gateway 2.0.x registered either under the product name with a 2.0 DisplayVersion,
    // or with its 2.0 version appended to the DisplayName.
    internal static bool IsLegacyGatewayRegistration(MachineIdentity id, string displayName, string displayVersion)
    {
        return (string.Equals(displayName, id.Product, StringComparison.OrdinalIgnoreCase) &&
                Regex.IsMatch(displayVersion ?? "", @"\A2\.0\.\d+(?:\.0)?\z")) ||
               Regex.IsMatch(displayName ?? "", @"\A" + Regex.Escape(id.Product) + @" 2\.0\.\d+(?:\.0)?\z",
                             RegexOptions.IgnoreCase);
    }

    private static bool HasLegacyGateway(RegistryKey hive, MachineIdentity id)
    {
        // The hive is searched once with each of two view flags OR-ed into the access mask, and a
        // match in either view is enough.
        foreach (int view in new[] { 0x100, 0x200 }) {
            using (RegistryKey software = OpenChild(hive, "Software", false, view))
            using (RegistryKey vendor = software == null ? null : OpenChild(software, "Microsoft", false, view))
            using (RegistryKey windows = vendor == null ? null : OpenChild(vendor, "Windows", false, view))
            using (RegistryKey currentVersion = windows == null ? null : OpenChild(windows, "CurrentVersion", false, view))
            using (RegistryKey uninstall = currentVersion == null ? null : OpenChild(currentVersion, "Uninstall", false, view)) {
                // A missing key anywhere along the path skips this view instead of failing.
                if (uninstall == null) continue;
                foreach (string key in uninstall.GetSubKeyNames())
                    using (RegistryKey child = OpenChild(uninstall, key, false, view)) {
                        // A subkey that vanishes between listing and opening comes back null and
                        // is ignored.
                        if (child != null &&
                            IsLegacyGatewayRegistration(id, child.GetValue("DisplayName") as string,
                                                        child.GetValue("DisplayVersion") as string))
                            return true;
                    }
            }
        }
        return false;
    }

    // A profile whose registry hive is not loaded is left untouched.
    private static void SkipSignedOutProfile(string sid)
    {
        Console.WriteLine(sid + ": skipped signed-out profile.");
    }

    private static void DeletePreference(RegistryKey hive, MachineIdentity id)
    {
        // Missing keys are never created here, and the delete passes false, so a missing Autostart
        // value is not an error.
        using (RegistryKey software = OpenChild(hive, "Software", false))
        using (RegistryKey vendor = software == null ? null : OpenChild(software, "Bririvan", false))
        using (RegistryKey product = vendor == null ? null : OpenChild(vendor, id.DataName, true))
            if (product != null) product.DeleteValue("Autostart", false);
    }

    #endregion

    #region Registry keys

    /// <summary>
    /// Access masks for the native calls: read only, read plus subkey creation, and full
    /// read-write.
    /// </summary>
    private const int KEY_READ = 0x20019;
    private const int KEY_READ_CREATE = 0x2001d;
    private const int KEY_READ_WRITE = 0x2001f;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegOpenKeyEx(SafeRegistryHandle parent, string name,
        int options, int access, out SafeRegistryHandle key);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegCreateKeyEx(SafeRegistryHandle parent, string name,
        int reserved, string kind, int options, int access,
        IntPtr security, out SafeRegistryHandle key, out int disposition);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegQueryValueEx(SafeRegistryHandle key, string name,
        IntPtr reserved, out int type, IntPtr data, ref int size);

    private static RegistryKey OpenChild(RegistryKey parent, string name, bool writable, int view = 0)
    {
        const int REG_OPTION_OPEN_LINK = 8;
        SafeRegistryHandle handle;
        // The optional view flag is OR-ed into whichever access mask is chosen.
        int error = RegOpenKeyEx(parent.Handle, name, REG_OPTION_OPEN_LINK,
            (writable ? KEY_READ_WRITE : KEY_READ) | view, out handle);
        // Error 2 (not found) is the only failure returned as null, and callers treat it as an
        // absent key; any other error becomes an IOException naming the full path.
        if (error == 2) return null;
        if (error != 0) throw new IOException(parent.Name + "\\" + name + ": " +
                                              new Win32Exception(error).Message);
        // Ownership of the native handle passes to RejectRegistryLink, which either wraps it or
        // disposes it.
        return RejectRegistryLink(handle, parent.Name + "\\" + name);
    }

    private static RegistryKey OpenOrCreate(RegistryKey parent, string name, bool writable)
    {
        const int REG_OPTION_OPEN_LINK = 8;
        SafeRegistryHandle handle;
        int disposition;
        // Unlike OpenChild, this creates a missing key and so never returns null; read-only opens
        // still get create rights so that child keys can be made beneath them.
        int error = RegCreateKeyEx(parent.Handle, name, 0, null, REG_OPTION_OPEN_LINK,
            writable ? KEY_READ_WRITE : KEY_READ_CREATE, IntPtr.Zero, out handle, out disposition);
        if (error != 0) throw new IOException(parent.Name + "\\" + name + ": " +
                                              new Win32Exception(error).Message);
        return RejectRegistryLink(handle, parent.Name + "\\" + name);
    }

    // Keys are opened with REG_OPTION_OPEN_LINK, so a registry symbolic link is opened itself
    // instead of being followed. A key carrying a REG_LINK `SymbolicLinkValue`, or whose value
    // cannot be queried, is rejected; any other key is handed back as a 64-bit view key.
    private static RegistryKey RejectRegistryLink(SafeRegistryHandle handle, string path)
    {
        const int REG_LINK = 6;
        int type, size = 0;
        // A null data buffer with size 0 asks only for the value's type, not its contents.
        int error = RegQueryValueEx(handle, "SymbolicLinkValue", IntPtr.Zero, out type,
                                    IntPtr.Zero, ref size);
        // Error 2 means the key has no such value; success with any type other than REG_LINK is
        // also accepted, and every other outcome, including other query errors, rejects the key.
        if (error == 2 || error == 0 && type != REG_LINK)
            return RegistryKey.FromHandle(handle, RegistryView.Registry64);
        // The handle is closed here, so a rejected key leaves nothing for the caller to release.
        handle.Dispose();
        throw new IOException(path + ": registry link or unreadable registry key.");
    }

    #endregion
}
