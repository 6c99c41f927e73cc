/*
 * Decides whether a repair may begin: only from an idle or failed state, with neither a target nor
 * a transaction present.
 */
using System.IO.Compression;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Bririvan.GatewayMachineService {
internal static class RepairJournal {
	internal static bool CanRepair(string state, object target, object transaction) { return (state == "idle" || state == "failed") && target == null && transaction == null; }
}
}
