/*
 * Connects a logged-on portal user to the SDK's shared managers. Logon subscribes to device,
 * discovery, adapter and firmware events and follows each known key; logout or Shutdown undoes all
 * of it. Device and connection events are filtered to the user's keys through IsMyDevice, then
 * passed to the abstract overridables that the platform's subclass implements. Password manager
 * and firmware requests first require a logon, then go to the per-key password manager or to the
 * firmware checker. The followed keys live in a list guarded by a lock on itself, and handlers are
 * attached and detached outside that lock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Valvavan.Infrastructure;
using Valvavan.SDK.Web;

namespace Valvavan.SDK
{
    /// <summary>
    /// A user logged on to the web portal: the password manager and firmware requests of the user,
    /// and what happens to the user's keys, handed to the overridables of the platform's session.
    /// </summary>
    public abstract class UserSession : Logger
    {
        readonly string login;
        readonly IFirmwareUpdateChecker firmwareUpdateChecker;
        readonly List<BleDevice> devices = new List<BleDevice>();
        /// <summary>
        /// Set only after the portal accepts the logon and cleared first in Shutdown. CheckLoggedOn
        /// reads it.
        /// </summary>
        bool isLoggedOn;

        protected UserSession(string login, ILog log, IFirmwareUpdateChecker firmwareUpdateChecker)
            : base($"UserSession ({login})", log)
        {
            this.login = login;
            this.firmwareUpdateChecker = firmwareUpdateChecker;
        }

        #region Overridables

        protected abstract void OnDeviceAccountsChanged(BleDevice device);
        public abstract void OnFirmwareUpdateAvailable(FirmwareUpdateInfo info);
        public abstract void OnLongOperationUpdated(LongOperation longOperation);
        protected abstract void OnDeviceKeyPress(BleDevice device, int code);
        protected abstract void OnDevicePropertiesUpdated(BleDevice device);
        public abstract void OnDeviceDiscovered(string id, string deviceName, sbyte rssi);
        protected abstract void OnDeviceProximityUpdated(BleDevice device, double proximity);
        public abstract void OnBleAdapterStateChanged(bool isOn);
        protected abstract void NotifyAboutPmAccountsChanges(IDevicePasswordManager dpm);

        #endregion

        #region Logon

        /// <summary>
        /// Logs on to the portal at host (or at the current WebApiUrl when host is empty); a refusal
        /// throws. Afterwards the session follows the user's keys.
        /// </summary>
        public async Task LogonUserAsync(string password, string host)
        {
            // An empty or whitespace host keeps the current WebApiUrl. Otherwise the new host is
            // set here, before the post, so the logon request already goes to it.
            if (!string.IsNullOrWhiteSpace(host))
                ValvavanCore.Environment.WebApiUrl = host;

            // WebApiClient throws on a non-success HTTP status or a network failure, so only a
            // parsed reply reaches the status check. A null reply counts as refused.
            var response = await WebApiClient.PostAsync<WebApiResponse>("api/account/logon", new { Login = login, Password = password });
            var status = new LogonStatus
            {
                IsSuccess = response != null && response.ErrorCode == 0,
                ErrorCode = response != null && response.ErrorCode == 0 ? ValvavanErrorCode.Ok : ValvavanErrorCode.Failed,
                ErrorMessage = response?.ErrorMessage,
            };

            // A refused logon throws with the portal's message, or with a fixed text when there is
            // none, and leaves no event subscriptions behind.
            if (!status.IsSuccess)
                throw new ValvavanException(status.ErrorCode, status.ErrorMessage ?? "logon refused");

            isLoggedOn = true;
            WriteLine("logged on");

            // Subscribing before looping over the current devices means a key added in between is
            // still followed. The loop and the handler may both reach Follow for it, and Follow
            // ignores a key already in the list.
            ValvavanCore.BleDevicesManager.DeviceAdded += DevicesManager_DeviceAdded;
            ValvavanCore.BleDevicesManager.DeviceRemoved += DevicesManager_DeviceRemoved;
            ValvavanCore.ConnectionManager.DiscoveredDeviceAdded += ConnectionManager_DiscoveredDeviceAdded;
            ValvavanCore.ConnectionManager.AdapterStateChanged += ConnectionManager_AdapterStateChanged;
            firmwareUpdateChecker.UpdateAvailable += FirmwareUpdateChecker_UpdateAvailable;
            // Starts periodic firmware checks with the configured first delay and period, both
            // truncated to whole milliseconds.
            firmwareUpdateChecker.Start((int)Constants.FirmwareUpdateCheckDelay.TotalMilliseconds, (int)Constants.FirmwareUpdateCheckPeriod.TotalMilliseconds);

            foreach (var device in ValvavanCore.BleDevicesManager.Devices)
                Follow(device);
        }

        public Task LogoutUserAsync()
        {
            // Logout makes no portal call. It only drops the local subscriptions and followed
            // keys, and the returned task is already complete.
            Shutdown();
            WriteLine("logged out");
            return Task.CompletedTask;
        }

        public void Shutdown()
        {
            // Cleared first, so every request that goes through CheckLoggedOn fails from here on.
            isLoggedOn = false;

            ValvavanCore.BleDevicesManager.DeviceAdded -= DevicesManager_DeviceAdded;
            ValvavanCore.BleDevicesManager.DeviceRemoved -= DevicesManager_DeviceRemoved;
            ValvavanCore.ConnectionManager.DiscoveredDeviceAdded -= ConnectionManager_DiscoveredDeviceAdded;
            ValvavanCore.ConnectionManager.AdapterStateChanged -= ConnectionManager_AdapterStateChanged;
            firmwareUpdateChecker.UpdateAvailable -= FirmwareUpdateChecker_UpdateAvailable;
            firmwareUpdateChecker.Shutdown();

            // Works on a copy because Unfollow removes entries from the list, which would break a
            // loop over the list itself.
            BleDevice[] followed;
            lock (devices)
                followed = devices.ToArray();
            foreach (var device in followed)
                Unfollow(device);
        }

        void CheckLoggedOn()
        {
            if (!isLoggedOn)
                throw new ValvavanException(ValvavanErrorCode.LogonIsRequired);
        }

        #endregion

        #region Devices

        /// <summary> A key of this user, or one not linked to any user yet. </summary>
        protected bool IsMyDevice(string deviceId)
        {
            return ValvavanCore.BleDevicesManager.IsUserDevice(login, deviceId);
        }

        protected IDevicePasswordManager GetDevicePasswordManager(string deviceId)
        {
            // A key that the password manager does not track gives DeviceNotFound instead of null.
            return ValvavanCore.PasswordManager.FindDevicePasswordManager(deviceId) ??
                throw new ValvavanException(ValvavanErrorCode.DeviceNotFound);
        }

        void DevicesManager_DeviceAdded(object sender, DeviceCollectionChangedEventArgs e)
        {
            Follow(e.Device);
        }

        void DevicesManager_DeviceRemoved(object sender, DeviceCollectionChangedEventArgs e)
        {
            Unfollow(e.Device);
        }

        void Follow(BleDevice device)
        {
            lock (devices)
            {
                // A key that is already followed is left alone, so its handlers are not attached
                // twice.
                if (devices.Contains(device))
                    return;
                devices.Add(device);
            }

            device.PropertyChanged += Device_PropertyChanged;
            device.RssiChanged += Device_RssiChanged;
            device.Connection.DeviceEventReceived += Connection_DeviceEventReceived;
        }

        void Unfollow(BleDevice device)
        {
            lock (devices)
            {
                // Only a key that was in the list is detached, so removing an unfollowed key, or
                // removing one twice, does nothing.
                if (!devices.Remove(device))
                    return;
            }

            device.PropertyChanged -= Device_PropertyChanged;
            device.RssiChanged -= Device_RssiChanged;
            device.Connection.DeviceEventReceived -= Connection_DeviceEventReceived;
        }

        /// <summary> A finished load of the key's accounts counts as a change of its accounts. </summary>
        void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var device = (BleDevice)sender;
            // Events from other users' keys are dropped before any overridable is called.
            if (!IsMyDevice(device.Id))
                return;

            try
            {
                // A State change to Loaded calls OnDeviceAccountsChanged. A State change to any
                // other value, or a change of any other property, calls OnDevicePropertiesUpdated.
                if (e.PropertyName == nameof(BleDevice.State) && device.State == LoadState.Loaded)
                    OnDeviceAccountsChanged(device);
                else
                    OnDevicePropertiesUpdated(device);
            }
            catch (Exception ex)
            {
                // An exception from the overridable is logged and swallowed, so it does not reach
                // the device's event raiser.
                WriteLine(ex);
            }
        }

        void Device_RssiChanged(object sender, RssiChangedEventErgs e)
        {
            var device = (BleDevice)sender;
            if (IsMyDevice(device.Id))
                OnDeviceProximityUpdated(device, device.Proximity);
        }

        void Connection_DeviceEventReceived(object sender, DeviceEventReceivedEventArgs e)
        {
            if (e.Code != BleEventCode.ButtonPressed)
                return;

            BleDevice device;
            // The event carries only the connection, so the key is found by matching it against
            // the followed keys. An unfollowed key's connection yields null, and nothing is
            // reported.
            lock (devices)
                device = devices.FirstOrDefault(x => x.Connection == sender);

            if (device != null && IsMyDevice(device.Id))
                OnDeviceKeyPress(device, e.Param1);
        }

        void ConnectionManager_DiscoveredDeviceAdded(object sender, DiscoveredDeviceAddedEventArgs e)
        {
            // Discovery and adapter events go to the subclass without the ownership filter.
            OnDeviceDiscovered(e.Id, e.DeviceName, e.Rssi);
        }

        void ConnectionManager_AdapterStateChanged(object sender, AdapterStateChangedEventArgs e)
        {
            // Any adapter state other than PoweredOn is reported as off.
            OnBleAdapterStateChanged(e.NewState == BluetoothAdapterState.PoweredOn);
        }

        #endregion

        #region Password manager

        public IEnumerable<PmAccountModel> GetPmAccounts(string deviceId)
        {
            CheckLoggedOn();
            // The password manager's background load changes the list under this lock.
            List<PmAccountModel> accounts = GetDevicePasswordManager(deviceId).Accounts;
            // Copies under the lock, so the caller gets a snapshot it can enumerate while the load
            // goes on.
            lock (accounts)
                return accounts.ToList();
        }

        public IEnumerable<PmLoginModel> GetPmLogins(string deviceId)
        {
            CheckLoggedOn();
            List<PmLoginModel> logins = GetDevicePasswordManager(deviceId).Logins;
            // Logins are copied the same way, under a lock on their list.
            lock (logins)
                return logins.ToList();
        }

        public async Task SavePmAccountAsync(string deviceId, short key, string name, string password, string login, string otpSecret, string apps, string urls)
        {
            CheckLoggedOn();
            await GetDevicePasswordManager(deviceId).SaveAccountAsync(key, name, password, login, otpSecret, apps, urls);
            // Runs only after the save completes without throwing. A key the devices manager no
            // longer finds is not reported.
            OnAccountsChanged(deviceId);
        }

        public async Task RemovePmAccountAsync(string deviceId, short key)
        {
            CheckLoggedOn();
            await GetDevicePasswordManager(deviceId).DeleteAccountAsync(key);
            OnAccountsChanged(deviceId);
        }

        public Task<string> ReadPasswordFromDeviceAsync(string deviceId, short key)
        {
            CheckLoggedOn();
            // Returns the password manager's task directly. The logon and device checks run
            // synchronously, so their errors throw from this call instead of through the task.
            return GetDevicePasswordManager(deviceId).ReadPasswordFromDeviceAsync(key);
        }

        public Task<string> ReadOtpFromDeviceAsync(string deviceId, short key)
        {
            CheckLoggedOn();
            return GetDevicePasswordManager(deviceId).ReadOtpFromDeviceAsync(key);
        }

        public IEnumerable<PmAccountModel> GetPmAccountsByAppInfo(AppInfo appInfo)
        {
            CheckLoggedOn();
            // Searches every key the password manager tracks, not only this user's.
            return ValvavanCore.PasswordManager.GetPmAccountsByAppInfo(appInfo);
        }

        public IEnumerable<PmAccountModel> GetOtpAccountsByAppInfo(AppInfo appInfo)
        {
            CheckLoggedOn();
            return ValvavanCore.PasswordManager.GetOtpAccountsByAppInfo(appInfo);
        }

        void OnAccountsChanged(string deviceId)
        {
            BleDevice device = ValvavanCore.BleDevicesManager.Find(deviceId);
            if (device != null)
                OnDeviceAccountsChanged(device);
        }

        #endregion

        #region Firmware

        public Task<int> CheckFirmwareUpdateAsync(bool allowSkip)
        {
            CheckLoggedOn();
            return firmwareUpdateChecker.CheckAsync(allowSkip);
        }

        public void SkipFirmwareUpdateVersion(string deviceId, Version version)
        {
            CheckLoggedOn();
            firmwareUpdateChecker.SkipVersion(deviceId, version);
        }

        /// <summary> The update the last check found for the key; NoData when it found none. </summary>
        public FirmwareUpdateInfo GetAvailableFirmwareVersion(BleDevice device)
        {
            CheckLoggedOn();
            return firmwareUpdateChecker.GetFirmwareUpdateForDevice(device) ??
                throw new ValvavanException(ValvavanErrorCode.NoData);
        }

        void FirmwareUpdateChecker_UpdateAvailable(object sender, EventArgs e)
        {
            // Only this user's keys are asked for an update, and one notification is raised for
            // each key that has one.
            foreach (var device in ValvavanCore.BleDevicesManager.GetUserDevices(login))
            {
                FirmwareUpdateInfo info = firmwareUpdateChecker.GetFirmwareUpdateForDevice(device);
                if (info != null)
                    OnFirmwareUpdateAvailable(info);
            }
        }

        #endregion
    }
}
