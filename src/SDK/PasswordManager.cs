/*
 * Keeps one password manager per key by following the devices manager's add and remove events, and
 * answers lookups and app-info searches across all of them. The dictionary, keyed by device id, is
 * guarded by a lock on itself. Calls into the per-key managers, such as shutdowns and searches,
 * run outside that lock, on a removed entry or on a copy of the values. Shutdown unsubscribes from
 * both events first, so no entry arrives while the copied managers are being shut down.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valvavan.SDK
{
    /// <summary> Keeps one DevicePasswordManager per key the devices manager lists. </summary>
    public class PasswordManager : IPasswordManager
    {
        readonly IBleDevicesManager devicesManager;
        readonly short appsTableNo;
        readonly ILog log;
        readonly Dictionary<string, IDevicePasswordManager> managers = new Dictionary<string, IDevicePasswordManager>();

        public PasswordManager(IBleDevicesManager devicesManager, short appsTableNo, ILog log)
        {
            this.devicesManager = devicesManager;
            this.appsTableNo = appsTableNo;
            this.log = log;

            devicesManager.DeviceAdded += DevicesManager_DeviceAdded;
            devicesManager.DeviceRemoved += DevicesManager_DeviceRemoved;
        }

        void DevicesManager_DeviceAdded(object sender, DeviceCollectionChangedEventArgs e)
        {
            lock (managers)
            {
                // A key reported as added twice keeps its first manager, and the second event is
                // ignored.
                if (!managers.ContainsKey(e.Device.Id))
                    managers.Add(e.Device.Id, new DevicePasswordManager(log, e.Device, appsTableNo, null));
            }
        }

        void DevicesManager_DeviceRemoved(object sender, DeviceCollectionChangedEventArgs e)
        {
            IDevicePasswordManager manager;
            lock (managers)
            {
                if (managers.TryGetValue(e.Device.Id, out manager))
                    managers.Remove(e.Device.Id);
            }

            // The shutdown runs after the lock is released, and is skipped when the id was not
            // tracked.
            manager?.Shutdown();
        }

        public IDevicePasswordManager FindDevicePasswordManager(string deviceId)
        {
            lock (managers)
            {
                managers.TryGetValue(deviceId, out IDevicePasswordManager manager);
                return manager;
            }
        }

        public PmAccountModel FindAccount(string deviceId, string accountName)
        {
            return FindDevicePasswordManager(deviceId)?.FindAccount(accountName);
        }

        public List<PmAccountModel> GetPmAccountsByAppInfo(AppInfo appInfo)
        {
            // Searches a snapshot taken by GetManagers, so keys added or removed during the search
            // do not affect it. The results are concatenated in the order of the snapshot.
            return GetManagers().SelectMany(x => x.FindAccountsByAppInfo(appInfo)).ToList();
        }

        public List<PmAccountModel> GetOtpAccountsByAppInfo(AppInfo appInfo)
        {
            return GetManagers().SelectMany(x => x.FindOtpAccountsByAppInfo(appInfo)).ToList();
        }

        public void Shutdown()
        {
            devicesManager.DeviceAdded -= DevicesManager_DeviceAdded;
            devicesManager.DeviceRemoved -= DevicesManager_DeviceRemoved;

            foreach (var manager in GetManagers())
                manager.Shutdown();
        }

        List<IDevicePasswordManager> GetManagers()
        {
            lock (managers)
                return managers.Values.ToList();
        }
    }
}
