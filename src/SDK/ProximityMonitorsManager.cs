/*
 * Owns one proximity monitor per device reported by the devices manager. When a device is added, a
 * monitor is created and given its stored settings; when the device is removed, its monitor is
 * dropped, locks the workstation and shuts down. Callers look monitors up by login, device, device
 * id or strongest recent proximity. UpdateMonitorSettingsAsync validates new settings, stores any
 * supplied password as an account on the device, then applies the settings and saves them. The
 * monitors list serves as its own lock, and every monitor created here reads TemporaryDisabled
 * back through its IsEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Valvavan.SDK;
using Valvavan.Infrastructure;

#pragma warning disable CS1591

namespace Valvavan.SDK
{
    public class ProximityMonitorsManager : Logger, IProximityMonitorsManager
    {
        public bool TemporaryDisabled { get; set; }       // disable all proximity monitors

        readonly List<IDeviceProximityMonitor> monitors = new List<IDeviceProximityMonitor>();
        readonly IWorkstationLockerUnlocker lockerUnlocker;
        readonly IPasswordManager passwordManager;
        readonly IBleDevicesManager devicesManager;
        readonly IBleDeviceDatabase database;

        public ProximityMonitorsManager(
            IBleDevicesManager devicesManager,
            IBleDeviceDatabase database,
            IWorkstationLockerUnlocker lockerUnlocker,
            IPasswordManager passwordManager, 
            ILog log)
            : base("ProximityMonitorsManager", log)
        {                      
            this.devicesManager = devicesManager;
            this.database = database;
            this.passwordManager = passwordManager;
            this.lockerUnlocker = lockerUnlocker;

            devicesManager.DeviceAdded += DeviceManager_DeviceAdded;
            devicesManager.DeviceRemoved += DeviceManager_DeviceRemoved;
        }

        public void Shutdown()
        {
            try
            {
                // Unsubscribing first means no device added during shutdown gets a new monitor.
                // The monitors stay in the list afterwards.
                devicesManager.DeviceAdded -= DeviceManager_DeviceAdded;
                devicesManager.DeviceRemoved -= DeviceManager_DeviceRemoved;

                lock (monitors)
                {
                    foreach (var monitor in monitors)
                    {
                        monitor.Shutdown();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        private void DeviceManager_DeviceAdded(object sender, DeviceCollectionChangedEventArgs e)
        {
            try
            {
                lock (monitors)
                {
                    // restore monitors
                    var monitor = FindMonitor(e.Device);
                    // A device that already has a monitor keeps it, so repeated add events create
                    // no duplicates. FindMonitor takes the same lock again, which C# allows.
                    if (monitor == null)
                    {
                        monitor = new DeviceProximityMonitor(e.Device, this, lockerUnlocker, log);
                        // Settings are loaded before the monitor joins the list. For a new device,
                        // Load also creates its database record without raising Changed.
                        database.Load(monitor);
                        monitors.Add(monitor);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        private async void DeviceManager_DeviceRemoved(object sender, DeviceCollectionChangedEventArgs e)
        {
            try
            {
                IDeviceProximityMonitor monitor;
                lock (monitors)
                {
                    monitor = FindMonitor(e.Device);
                    if (monitor != null)
                        monitors.Remove(monitor);
                }

                // Locking and shutdown run after the lock is released because they await.
                // LockWorkstation only locks if the monitor is enabled and the device is not
                // switched off by the user.
                if (monitor != null)
                {
                    await monitor.LockWorkstation();
                    monitor.Shutdown();
                }
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        public IDeviceProximityMonitor FindMonitor(string login)
        {
            // Logins match case-insensitively. A null login never matches, because string.Equals
            // returns false for a null argument.
            lock (monitors)
            {
                //Let's try first to find exact match with IsEnabled proximity monitor
                var res = monitors.FirstOrDefault(x => x.IsEnabled && x.UnlockLogin != null &&
                    x.UnlockLogin.Equals(login, StringComparison.OrdinalIgnoreCase));

                if (res != null)
                    return res;

                //Let's find match without IsEnabled proximity monitor to 
                //return appropriate status error to UnlockService client
                res = monitors.FirstOrDefault(x => x.UnlockLogin != null &&
                    x.UnlockLogin.Equals(login, StringComparison.OrdinalIgnoreCase));

                return res;
            }
        }

        public IDeviceProximityMonitor FindMonitor(BleDevice device)
        {
            lock (monitors)
            {
                // Matches the device object with == rather than by Id; FindMonitorById compares
                // the Id string exactly.
                return monitors
                    .FirstOrDefault(x => x.Device == device);
            }
        }

        public IDeviceProximityMonitor FindMonitorById(string deviceId)
        {
            lock (monitors)
            {
                return monitors
                    .FirstOrDefault(x => x.Device.Id == deviceId);
            }
        }

        public IDeviceProximityMonitor FindNearestMonitorByMachineName(string machineName, out string description)
        {
            lock (monitors)
            {
                // Only monitors with a login take part; machineName is used only in the
                // description text.
                var devices = monitors.FindAll(x => x.UnlockLogin != null);
                StringBuilder sb = new StringBuilder();

                IDeviceProximityMonitor best = null;
                // Starting at double.MinValue lets any enabled monitor win. Among equal
                // LastProximity values the first in list order is kept, and with no enabled
                // monitor the result is null.
                double proximity = double.MinValue;

                // Find device for current machine
                if (devices.Count > 0)
                    sb.Append(string.Format("Connected devices for {0}:\n", machineName));
                else
                    sb.Append(string.Format("No connected devices for {0}", machineName));

                // Find device with max RSSI among all connected devices
                foreach (var device in devices)
                {
                    if (device.IsEnabled)
                    {
                        sb.Append(string.Format("{0} (proximity - {1} of required {2})\n",
                            device.UnlockLogin, device.LastProximity, device.UnlockProximity));

                        if (device.LastProximity > proximity)
                        {
                            best = device;
                            proximity = device.LastProximity;
                        }
                    }
                    else
                    {
                        sb.Append(string.Format("{0} (logon by Valvavan Key is disabled)\n", device.UnlockLogin));
                    }
                }

                description = sb.ToString();
                return best;
            }
        }

        public void ResetState()
        {
            lock (monitors)
            {
                // Each monitor returns to Locked and forgets its last strong reading.
                monitors.ForEach(x => x.ResetState());
            }
        }

        //Currently used for editing Settings only
        public async Task UpdateMonitorSettingsAsync(string deviceId, ProximityMonitorSettings settings)
        {
            //Find monitor
            var deviceProximityMonitor = FindMonitorById(deviceId);

            // An unknown device id is reported with the generic command error code.
            if (deviceProximityMonitor == null)
                throw new ValvavanException(ValvavanErrorCode.ErrorSendingCliCommand);

            // The UI sends no key; the one saved before is kept.
            if (settings.UnlockPasswordKey <= 0)
                settings.UnlockPasswordKey = deviceProximityMonitor.UnlockPasswordKey;

            //Settings validation
            if (settings.IsEnabled && settings.UnlockPasswordKey <= 0 && string.IsNullOrWhiteSpace(settings.Password))
                throw new ValvavanException(ValvavanErrorCode.SettingsPasswordEmpty);

            // Disabled settings pass without a key or password, but a login is always required.
            if (string.IsNullOrWhiteSpace(settings.UnlockLogin))
                throw new ValvavanException(ValvavanErrorCode.SettingsLoginEmpty);

            //Remove the machine name from the login
            var p = settings.UnlockLogin.IndexOf(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            string login;
            // Only the first case-insensitive occurrence of the machine name is removed. With
            // machine name PC1, login "pc1\bob" becomes "\bob" and the account name becomes "PC1 -
            // \bob"; a login that does not contain the machine name is used as is.
            if (p >= 0)
                login = settings.UnlockLogin.Remove(p, Environment.MachineName.Length);
            else
                login = settings.UnlockLogin;
            
            var accountName = $"{Environment.MachineName} - {login}";

            //If we have a password then we save it to our MemoryPass
            if (!string.IsNullOrWhiteSpace(settings.Password))
            {
                var device = devicesManager.Find(deviceId);
                if (device == null)
                    throw new ValvavanException(ValvavanErrorCode.ErrorSendingCliCommand);

                //Find already existing Account
                var account = passwordManager.FindAccount(device.Id, accountName);
                // The key carried over earlier is replaced by the matching account's key, or by 0
                // when no account matches. The key that SaveAccountAsync returns is the one
                // finally kept.
                settings.UnlockPasswordKey = account?.Key ?? 0;

                IDevicePasswordManager devicePasswordManager = passwordManager.FindDevicePasswordManager(device.Id);
                if (devicePasswordManager == null)
                    throw new ValvavanException(ValvavanErrorCode.ErrorSendingCliCommand);

                //Save this Account on device
                var unlockPasswordKey = await devicePasswordManager.SaveAccountAsync(settings.UnlockPasswordKey, accountName, settings.Password, login, null, null, null);
                settings.UnlockPasswordKey = unlockPasswordKey;
            }

            // SetSettings and GetSettings carry no Password, so database.Save stores the key but
            // never the password itself; it also raises the database's Changed event.
            deviceProximityMonitor.SetSettings(settings);
            database.Save(deviceProximityMonitor);
        }

        public string GetUserList()
        {
            var stringBuilder = new StringBuilder();

            lock (monitors)
            {
                foreach (var monitor in monitors)
                {
                    // The separator goes in only after some text exists, so a null or empty first
                    // login adds no leading newline: logins null and "bob" give "bob".
                    if (stringBuilder.Length > 0)
                        stringBuilder.Append("\n");

                    stringBuilder.Append(monitor.UnlockLogin);
                }
            }

            return stringBuilder.ToString();
        }
    }
}
