/*
 * Declares the operations a maintenance run calls: reading the active hash, checking, saving,
 * installing and restoring by expected hash, stopping, verified starting and persisting a record.
 */
namespace Bririvan.GatewayMachineMaintenance
{
    internal interface IMaintenanceSystem
    {
        string ActiveHash();
        void CheckCandidate(string expected);
        void CheckPrevious(string expected);
        void SavePrevious(string expected);
        void InstallCandidate(string expected);
        void RestorePrevious(string expected);
        void Stop(bool failedCandidate);
        bool StartVerified();
        void Persist(MaintenanceRecord record);
    }
}
