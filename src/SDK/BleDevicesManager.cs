/*
 * Turns each non-bootloader connection from the connection manager into a device, holds it in a
 * pending list until its properties are first loaded, then lists it and raises DeviceAdded. A lost
 * connection removes the device from either list. Both lists share the lock on the devices list,
 * and every public lookup works on a snapshot copy. The remaining methods link and unlink a key to
 * a login and save each change through the device database. Shutdown only stops listening to the
 * connection manager.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// Keeps one BleDevice per connection of a key (bootloaders are left to the firmware update).
    /// A device joins Devices, with DeviceAdded, once its properties have been read for the first
    /// time; it is saved to the device database each time they are read again.
    /// </summary>
    public class BleDevicesManager : Logger, IBleDevicesManager
    {
        readonly IBleConnectionManager connectionManager;
        readonly IBleDeviceFactory deviceFactory;
        readonly IBleDeviceDatabase database;
        /// <summary>
        /// Devices whose properties have not loaded yet; Devices and the lookups never see them.
        /// </summary>
        readonly List<BleDevice> pending = new List<BleDevice>();
        readonly List<BleDevice> devices = new List<BleDevice>();

        public event EventHandler<DeviceCollectionChangedEventArgs> DeviceAdded;
        public event EventHandler<DeviceCollectionChangedEventArgs> DeviceRemoved;

        public BleDevicesManager(IBleConnectionManager connectionManager, IBleDeviceFactory deviceFactory, IBleDeviceDatabase database, ILog log)
            : base(nameof(BleDevicesManager), log)
        {
            this.connectionManager = connectionManager;
            this.deviceFactory = deviceFactory;
            this.database = database;

            connectionManager.ConnectionAdded += ConnectionManager_ConnectionAdded;
            connectionManager.ConnectionRemoved += ConnectionManager_ConnectionRemoved;
        }

        public IEnumerable<BleDevice> Devices
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate it while
                // connections come and go.
                lock (devices)
                    return devices.ToList();
            }
        }

        void ConnectionManager_ConnectionAdded(object sender, ConnectionAddedEventArgs e)
        {
            try
            {
                if (e.Connection.IsBoot)
                    return;

                BleDevice device = deviceFactory.Create(e.Connection, log);
                // Loading the saved record first lets the saved UserLogin decide IsInitialized, so
                // a key with a stored login starts out initialized.
                database.Load(device);
                device.IsInitialized = !string.IsNullOrEmpty(device.UserLogin);

                lock (devices)
                    pending.Add(device);

                // Subscribed only after the device is pending, so a properties-loaded change finds
                // it there to move.
                device.PropertyChanged += Device_PropertyChanged;
            }
            catch (Exception ex)
            {
                // Errors are only logged, so one bad connection does not throw back into the
                // connection manager's event.
                WriteLine(ex);
            }
        }

        void ConnectionManager_ConnectionRemoved(object sender, ConnectionRemovedEventArgs e)
        {
            BleDevice device;
            lock (devices)
            {
                // Matched by connection reference across both lists, so a key lost before its
                // properties loaded is dropped too.
                device = devices.Concat(pending).FirstOrDefault(x => x.Connection == e.Connection);
            }

            if (device != null)
                Remove(device);
        }

        void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var device = (BleDevice)sender;
            // Only a change to IsPropertiesLoaded that leaves it true matters; every other
            // property change is ignored.
            if (e.PropertyName != nameof(BleDevice.IsPropertiesLoaded) || !device.IsPropertiesLoaded)
                return;

            try
            {
                // Saved on every load, not just the first, so the database keeps the key's latest
                // properties.
                database.Save(device);

                bool added;
                lock (devices)
                {
                    // pending.Remove is true only the first time, so DeviceAdded fires once per
                    // device even if the properties load again.
                    added = pending.Remove(device);
                    if (added)
                        devices.Add(device);
                }

                // Raised outside the lock, so handlers run without holding it.
                if (added)
                    DeviceAdded?.Invoke(this, new DeviceCollectionChangedEventArgs(device));
            }
            catch (Exception ex)
            {
                WriteLine(ex);
            }
        }

        /// <summary> Takes the device out of the lists; DeviceRemoved only for a listed one. </summary>
        void Remove(BleDevice device)
        {
            bool removed;
            lock (devices)
            {
                pending.Remove(device);
                removed = devices.Remove(device);
            }

            // Unsubscribing stops a later property load of a removed device from saving it again.
            device.PropertyChanged -= Device_PropertyChanged;

            if (removed)
                DeviceRemoved?.Invoke(this, new DeviceCollectionChangedEventArgs(device));
        }

        /// <summary> A key not linked to any login yet belongs to whoever is logged on. </summary>
        public bool IsUserDevice(string login, string deviceId)
        {
            BleDevice device = Find(deviceId);
            return device != null && BelongsTo(device, login);
        }

        public IEnumerable<BleDevice> GetUserDevices(string login)
        {
            return Devices.Where(x => BelongsTo(x, login)).ToList();
        }

        static bool BelongsTo(BleDevice device, string login)
        {
            // The comparison ignores case, so a key linked to "Admin" also belongs to "admin"; a
            // null or empty UserLogin matches any login.
            return string.IsNullOrEmpty(device.UserLogin) || device.UserLogin.Equals(login, StringComparison.OrdinalIgnoreCase);
        }

        public BleDevice Find(string deviceId)
        {
            // Exact, case-sensitive id match over a snapshot; returns null when no listed device
            // has the id, pending ones included.
            return Devices.FirstOrDefault(x => x.Id == deviceId);
        }

        public BleDevice FindBySerialNo(string serialNo)
        {
            return Devices.FirstOrDefault(x => x.SerialNo == serialNo);
        }

        public BleDevice GetFirst()
        {
            return Devices.FirstOrDefault();
        }

        /// <summary> Forgets the key: its device, its saved settings and its connection. </summary>
        public Task RemoveAsync(string deviceId)
        {
            BleDevice device = Find(deviceId);
            if (device == null)
                throw new ValvavanException(ValvavanErrorCode.DeviceNotFound);

            // Removed from the lists first; if the connection manager then raises
            // ConnectionRemoved, its handler finds nothing and no second DeviceRemoved follows.
            Remove(device);
            database.Delete(deviceId);
            connectionManager.RemoveConnection(device.Connection);

            return Task.CompletedTask;
        }

        public Task InitializeDeviceAsync(string deviceId, string login, string password)
        {
            return InitializeDeviceAsync(FindOrThrow(deviceId), login, password);
        }

        /// <summary>
        /// Links the key to the login. The device's password manager then writes the account
        /// password to the key, when the key does not hold one yet.
        /// </summary>
        public Task InitializeDeviceAsync(BleDevice device, string login, string password)
        {
            // The login needs at least one non-whitespace character, while the password only needs
            // to be non-empty.
            if (string.IsNullOrWhiteSpace(login))
                throw new ValvavanException(ValvavanErrorCode.MissingMandatoryField, nameof(login));
            if (string.IsNullOrEmpty(password))
                throw new ValvavanException(ValvavanErrorCode.EmptyPassword);

            device.UserLogin = login;
            device.SetAccountPassword(password);
            device.IsInitialized = true;
            database.Save(device);

            device.OnStorageChanged();
            // All the work is done synchronously, so the returned task is already complete.
            return Task.CompletedTask;
        }

        public Task UnregisterDeviceAsync(string deviceId, string login, string password)
        {
            return UnregisterDeviceAsync(FindOrThrow(deviceId), login, password);
        }

        /// <summary> Unlinks the key; login and password must be those it was initialized with. </summary>
        public async Task UnregisterDeviceAsync(BleDevice device, string login, string password)
        {
            string accountPassword = device.GetAccountPassword();
            if (string.IsNullOrEmpty(accountPassword))
            {
                // When no password is cached on the device, it is read from the key through its
                // password manager, if the core has one.
                IDevicePasswordManager dpm = ValvavanCore.PasswordManager?.FindDevicePasswordManager(device.Id);
                if (dpm != null)
                    accountPassword = await dpm.GetAccountPasswordFromDeviceAsync();
            }

            // An unlinked key always fails; the login is compared ignoring case, but the password
            // must match exactly.
            if (string.IsNullOrEmpty(device.UserLogin) || !device.UserLogin.Equals(login, StringComparison.OrdinalIgnoreCase) ||
                accountPassword != password)
            {
                throw new ValvavanException(ValvavanErrorCode.Failed, "the login or password does not match the key's");
            }

            // Clearing UserLogin makes BelongsTo treat the key as anyone's again.
            device.UserLogin = null;
            device.SetAccountPassword(null);
            device.IsInitialized = false;
            database.Save(device);
        }

        public void UpdateDeviceSettings(BleDeviceSettings settings, string login)
        {
            // Always throws; no settings are applied.
            throw new NotSupportedException();
        }

        public void Shutdown()
        {
            // Devices already listed stay listed; only new connection changes stop arriving.
            connectionManager.ConnectionAdded -= ConnectionManager_ConnectionAdded;
            connectionManager.ConnectionRemoved -= ConnectionManager_ConnectionRemoved;
        }

        BleDevice FindOrThrow(string deviceId)
        {
            return Find(deviceId) ?? throw new ValvavanException(ValvavanErrorCode.DeviceNotFound);
        }
    }
}
