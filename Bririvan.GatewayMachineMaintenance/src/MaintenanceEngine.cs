/*
 * Validates a JSON maintenance journal against the active machine transaction and drives a service
 * image swap through phases that are saved as it goes. Journal reads both JSON files with the
 * DataContract JSON reader into XML elements and checks the member count, JSON types and value
 * formats, then writes records through ProtectedFiles.WriteAtomic. MaintenanceEngine takes a
 * validated record from pending through switching to applied, or through restoring to restored. It
 * persists each phase through IMaintenanceSystem before doing that phase's work, so a later run
 * can resume from the stored phase and the hash of the installed image.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Bririvan.GatewayMachineMaintenance
{
    internal static class Journal
    {
        /// <summary>
        /// The last two phases are terminal (see Terminal); the other three mean a run still has
        /// work to do.
        /// </summary>
        private const string PhasePattern = @"\A(pending|switching|restoring|applied|restored)\z";
        private const string StatePattern = @"\A(installing|rollingBack)\z";
        /// <summary>
        /// Lowercase hex only, which is the form ProtectedFiles.Hash produces, so string comparison
        /// of hashes works.
        /// </summary>
        private const string HashPattern = @"\A[0-9a-f]{64}\z";

        /// <summary>
        /// Returns null when there is no sidecar or its phase is terminal, which tells recovery
        /// there is nothing to do. Otherwise the sidecar must agree with the transaction file, or
        /// this throws.
        /// </summary>
        internal static MaintenanceRecord ReadPending(string transactionPath, string sidecarPath)
        {
            MaintenanceRecord record = ReadSidecar(sidecarPath);
            if (record == null || record.Terminal)
            {
                return null;
            }

            ValidateTransaction(transactionPath, record);
            return record;
        }

        /// <summary>
        /// Unlike ReadPending, a missing sidecar is an error here and terminal records are still
        /// returned, so the caller decides from Terminal.
        /// </summary>
        internal static MaintenanceRecord ReadForQueue(string transactionPath, string sidecarPath)
        {
            MaintenanceRecord record = ReadSidecar(sidecarPath);
            if (record == null)
            {
                throw new InvalidDataException("No prepared service maintenance request.");
            }

            ValidateTransaction(transactionPath, record);
            return record;
        }

        internal static MaintenanceRecord ReadSidecar(string sidecarPath)
        {
            if (!ProtectedFiles.Exists(sidecarPath, false))
            {
                return null;
            }

            XmlElement root = ReadObject(sidecarPath);
            // Exactly six members are allowed, and Value requires each named one once with the
            // right JSON type, so an extra or renamed member fails. The schema arrives as text, so
            // the number 1 compares as "1".
            if (root.ChildNodes.Count != 6 || Value(root, "schema", "number") != "1")
            {
                throw new InvalidDataException("Unexpected maintenance journal schema.");
            }

            MaintenanceRecord record = new MaintenanceRecord
            {
                Schema = 1,
                TransactionId = Value(root, "transactionId", "string"),
                State = Value(root, "state", "string"),
                Phase = Value(root, "phase", "string"),
                PreviousSha256 = Value(root, "previousSha256", "string"),
                CandidateSha256 = Value(root, "candidateSha256", "string")
            };

            Guid transactionId;
            // The id must be a nonzero hyphenated GUID. The two hashes must differ, because the
            // engine tells which image is installed by comparing the active hash against each one.
            if (!Guid.TryParseExact(record.TransactionId, "D", out transactionId) || transactionId == Guid.Empty
                || !Regex.IsMatch(record.State, StatePattern)
                || !Regex.IsMatch(record.Phase, PhasePattern)
                || !Regex.IsMatch(record.PreviousSha256, HashPattern)
                || !Regex.IsMatch(record.CandidateSha256, HashPattern)
                || record.PreviousSha256 == record.CandidateSha256)
            {
                throw new InvalidDataException("Invalid maintenance journal values.");
            }

            return record;
        }

        /// <summary>
        /// Only schema, state and transaction id are compared; phase and hashes live only in the
        /// sidecar. The ids are compared as parsed GUIDs, so hex letter case may differ between the
        /// files, and ParseExact cannot throw because ReadSidecar already checked the format.
        /// </summary>
        private static void ValidateTransaction(string transactionPath, MaintenanceRecord record)
        {
            XmlElement root = ReadObject(transactionPath);
            Guid expected;
            if (Value(root, "schema", "number") != "1"
                || Value(root, "state", "string") != record.State
                || !Guid.TryParseExact(Value(root, "transactionId", "string"), "D", out expected)
                || expected != Guid.ParseExact(record.TransactionId, "D"))
            {
                throw new InvalidDataException("The maintenance journal does not match the active machine transaction.");
            }
        }

        /// <summary>
        /// The whole record is serialized, including the current Phase, and goes through a
        /// temporary file that is then renamed over the target.
        /// </summary>
        internal static void Write(string path, MaintenanceRecord record)
        {
            ProtectedFiles.WriteAtomic(path, delegate(Stream stream)
            {
                new DataContractJsonSerializer(typeof(MaintenanceRecord)).WriteObject(stream, record);
            });
        }

        /// <summary>
        /// The JSON reader turns each member into a child element named after the key, with a type
        /// attribute such as "string" or "number". Requiring exactly one match of the expected type
        /// rejects duplicates and wrong types, and the text is returned unconverted.
        /// </summary>
        private static string Value(XmlElement root, string name, string type)
        {
            XmlNodeList nodes = root.SelectNodes(name);
            if (nodes.Count != 1 || ((XmlElement)nodes[0]).GetAttribute("type") != type)
            {
                throw new InvalidDataException("Missing or invalid journal field: " + name);
            }

            return nodes[0].InnerText;
        }

        /// <summary>
        /// The file must hold between 1 and 65536 bytes. The quotas limit nesting to 16 levels and
        /// strings to 8192 characters. The strict UTF8Encoding throws on invalid byte sequences
        /// instead of replacing them.
        /// </summary>
        private static XmlElement ReadObject(string path)
        {
            ProtectedFiles.RequireFile(path);
            XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
            {
                MaxDepth = 16,
                MaxStringContentLength = 8192
            };

            // FileShare.Delete lets another handle rename over the file while it is being read, as
            // WriteAtomic's move does.
            using (FileStream input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            {
                if (input.Length <= 0 || input.Length > 65536)
                {
                    throw new InvalidDataException("Invalid journal file size.");
                }

                using (XmlDictionaryReader json = JsonReaderWriterFactory.CreateJsonReader(input, new UTF8Encoding(false, true), quotas, null))
                {
                    XmlDocument document = new XmlDocument();
                    document.XmlResolver = null;
                    document.Load(json);
                    // The JSON reader marks the top-level value's type on the root element, so an
                    // array or scalar file is rejected here.
                    if (document.DocumentElement == null || document.DocumentElement.GetAttribute("type") != "object")
                    {
                        throw new InvalidDataException("Expected a JSON object.");
                    }

                    return document.DocumentElement;
                }
            }
        }
    }

    /// <summary>
    /// The DataMember names fix the JSON keys that Journal.Value reads back. Terminal carries no
    /// DataMember, so it is computed and never written.
    /// </summary>
    [DataContract]
    internal sealed class MaintenanceRecord
    {
        [DataMember(Name = "schema")]
        internal int Schema;
        [DataMember(Name = "transactionId")]
        internal string TransactionId;
        [DataMember(Name = "state")]
        internal string State;
        [DataMember(Name = "phase")]
        internal string Phase;
        [DataMember(Name = "previousSha256")]
        internal string PreviousSha256;
        [DataMember(Name = "candidateSha256")]
        internal string CandidateSha256;
        internal bool Terminal { get { return Phase == "applied" || Phase == "restored"; } }
    }

    internal sealed class MaintenanceEngine
    {
        private readonly IMaintenanceSystem system;

        internal MaintenanceEngine(IMaintenanceSystem system)
        {
            this.system = system;
        }

        /// <summary>
        /// Does nothing for terminal records. Otherwise the active image decides the path: it
        /// either resumes or starts a rollback, or it runs the full install from the previous
        /// image.
        /// </summary>
        internal void Run(MaintenanceRecord record)
        {
            if (record.Terminal)
            {
                return;
            }

            // An installed image matching neither recorded hash stops the run before any file or
            // service is touched.
            string active = system.ActiveHash();
            if (active != record.PreviousSha256 && active != record.CandidateSha256)
            {
                throw new InvalidDataException("The installed service matches neither verified image.");
            }

            // Example: phase "switching" with the candidate already active means an earlier run
            // installed it but never recorded "applied", so it rolls back. With "switching" and
            // the previous image active, control falls through and the install is redone from the
            // start.
            if (record.Phase == "restoring" || (record.Phase == "switching" && active == record.CandidateSha256))
            {
                Restore(record, active);
                return;
            }

            if (active != record.PreviousSha256)
            {
                throw new InvalidDataException("The installed service does not match the recorded previous image.");
            }

            // The candidate is verified and the previous image is backed up while the phase is
            // still unchanged, so a failure here leaves the service untouched.
            system.CheckCandidate(record.CandidateSha256);
            system.SavePrevious(record.PreviousSha256);
            // The phase is persisted before the service stops, so an interrupted run resumes
            // knowing that a swap may be partly done.
            Advance(record, "switching");
            system.Stop(false);
            system.InstallCandidate(record.CandidateSha256);
            if (system.StartVerified())
            {
                Advance(record, "applied");
            }
            else
            {
                // The candidate is now installed, so Restore must stop the service and put the
                // previous image back.
                Restore(record, record.CandidateSha256);
            }
        }

        /// <summary>
        /// Records "restoring" first. If the previous image is already active, which happens when
        /// an earlier restore finished but was not recorded, only a restart is needed. A failed
        /// start throws and leaves the phase at "restoring", so the next run tries again.
        /// </summary>
        private void Restore(MaintenanceRecord record, string active)
        {
            Advance(record, "restoring");
            if (active != record.PreviousSha256)
            {
                system.CheckPrevious(record.PreviousSha256);
                system.Stop(true);
                system.RestorePrevious(record.PreviousSha256);
            }

            if (!system.StartVerified())
            {
                throw new IOException("SCM could not keep the verified previous service running.");
            }

            Advance(record, "restored");
        }

        /// <summary>
        /// Changes the caller's record in place, so later steps and the caller see the new phase
        /// even if Persist throws.
        /// </summary>
        private void Advance(MaintenanceRecord record, string phase)
        {
            record.Phase = phase;
            system.Persist(record);
        }
    }
}
