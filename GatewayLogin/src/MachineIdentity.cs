/*
 * Maps one of two exact product names to a stable or QA channel and derives that channel's names,
 * registry keys and folder paths. The constructor fixes the channel strings, and each path
 * property combines them with fixed parents, often by chaining another property.
 */
using System;
using System.IO;

internal sealed class MachineIdentity
{
    internal const string StableProduct = "Bririvan Master Gateway";
    internal const string QaProduct = "Bririvan Master Gateway Update Test";
    internal const string ProgramParent = @"C:\Bririvan Mastersoftware";
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    internal readonly string Product;
    internal readonly string Profile;
    internal readonly string Service;
    internal readonly string Display;
    internal readonly string Channel;
    internal readonly string DataName;

    /// <summary>
    /// The qa flag alone picks every channel string, so the two channels never mix stable and QA
    /// names.
    /// </summary>
    internal MachineIdentity(bool qa)
    {
        Product = qa ? QaProduct : StableProduct;
        // For stable the profile name is the product name itself.
        Profile = qa ? "bririvan-gateway-update-test" : StableProduct;
        Service = qa ? "BririvanGatewayUpdateQA" : "BririvanGatewayUpdate";
        Display = "Bririvan Gateway Update Service" + (qa ? " QA" : string.Empty);
        DataName = qa ? "MasterGatewayQA" : "MasterGateway";
        Channel = qa ? "qa" : "stable";
    }

    internal static MachineIdentity FromProduct(string name)
    {
        // The == checks are ordinal and case-sensitive, so a folder name that differs only in case
        // still throws.
        if (name == QaProduct || name == StableProduct) return new MachineIdentity(name == QaProduct);
        throw new ArgumentException("Unknown machine product identity.");
    }
    /// <summary>
    /// Per-channel registry path, for example Software\Bririvan\MasterGatewayQA for QA.
    /// </summary>
    internal string Key { get { return @"Software\Bririvan\" + DataName; } }
    internal string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + Service; } }
    /// <summary>
    /// Install folder under the fixed parent, for example C:\Bririvan Mastersoftware\Bririvan
    /// Master Gateway, with the exe of the same name inside.
    /// </summary>
    internal string Program { get { return Path.Combine(ProgramParent, Product); } }
    internal string ProgramExe { get { return Path.Combine(Program, Product + ".exe"); } }
    internal string ProgramFilesRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Bririvan"); } }
    internal string ServiceRoot { get { return Path.Combine(ProgramFilesRoot, Service); } }
    /// <summary>
    /// For stable this gives Program
    /// Files\Bririvan\BririvanGatewayUpdate\BririvanGatewayUpdate.exe.
    /// </summary>
    internal string ServiceExe { get { return Path.Combine(ServiceRoot, Service + ".exe"); } }
    internal string Maintenance { get { return Path.Combine(ServiceRoot, "Maintenance.exe"); } }
    internal string CommonData { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bririvan"); } }
    internal string Data { get { return Path.Combine(CommonData, DataName); } }
    /// <summary>
    /// Unlike Data, this folder does not use DataName, so both channels resolve to the same
    /// GatewaySession folder and lock file.
    /// </summary>
    internal string Session { get { return Path.Combine(CommonData, "GatewaySession"); } }
    internal string Lock { get { return Path.Combine(Session, "Device.lock"); } }
    /// <summary>
    /// These folders sit under the channel's data folder, for QA under Bririvan\MasterGatewayQA in
    /// common application data.
    /// </summary>
    internal string Update { get { return Path.Combine(Data, "Update"); } }
    internal string Journal { get { return Path.Combine(Data, "Journal"); } }
    internal string ServiceLogs { get { return Path.Combine(Data, "ServiceLogs"); } }
    internal string Calibration { get { return Path.Combine(Data, "Calibration"); } }
    internal string Devices { get { return Path.Combine(Data, "Devices"); } }
    /// <summary>
    /// The helper executables are expected next to the product exe inside the install folder.
    /// </summary>
    internal string Login { get { return Path.Combine(Program, "GatewayLogin.exe"); } }
    internal string Uninstaller { get { return Path.Combine(Program, "GatewayRemove.exe"); } }
    internal string UninstallWizard { get { return Path.Combine(Program, "GatewayRemoveWizard.exe"); } }
}
