/*
 * Contract for finding proximity monitors by login, device or device id, updating settings by
 * device id, resetting state and switching monitoring off for a time.
 */
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public interface IProximityMonitorsManager
    {
        bool TemporaryDisabled { get; set; }
        
        IDeviceProximityMonitor FindMonitor(string login);
        IDeviceProximityMonitor FindMonitor(BleDevice device);
        IDeviceProximityMonitor FindMonitorById(string deviceId);

        /// <summary>
        /// Besides the monitor, also returns a description through the out parameter.
        /// </summary>
        IDeviceProximityMonitor FindNearestMonitorByMachineName(string machineName, out string description);

        Task UpdateMonitorSettingsAsync(string deviceId, ProximityMonitorSettings monitorSettings);

        void ResetState();
        void Shutdown();

        string GetUserList();
    }
}
