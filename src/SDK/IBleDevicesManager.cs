using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using Valvavan.SDK;

namespace Valvavan.SDK
{
    /// <summary>
    /// Holds the known devices and their links to user accounts.
    /// </summary>
    public interface IBleDevicesManager
    {
        IEnumerable<BleDevice> Devices { get; }

        event EventHandler<DeviceCollectionChangedEventArgs> DeviceAdded;
        event EventHandler<DeviceCollectionChangedEventArgs> DeviceRemoved;
        
        /// <summary>
        /// Filters devices by login. IsUserDevice checks the same link for a single device.
        /// </summary>
        IEnumerable<BleDevice> GetUserDevices(string login);
        bool IsUserDevice(string login, string deviceId);

        BleDevice Find(string deviceId);
        BleDevice FindBySerialNo(string serialNo);
        BleDevice GetFirst();

        /// <summary>
        /// Deletes the device and the PM database from the database and clears any records about proximity and linkloss monitor.
        /// </summary>
        Task RemoveAsync(string deviceId);

        /// <summary>
        /// Links the specified device to the user account
        /// </summary>
        Task InitializeDeviceAsync(string deviceId, string login, string password);
        /// <summary>
        /// Each id-based overload has a counterpart that takes the BleDevice directly.
        /// </summary>
        Task InitializeDeviceAsync(BleDevice device, string login, string password);

        /// <summary>
        /// Unlinks the specified device from the user account
        /// </summary>
        Task UnregisterDeviceAsync(string deviceId, string login, string password);
        Task UnregisterDeviceAsync(BleDevice device, string login, string password);

        /// <summary>
        /// Sends updated settings to the device
        /// </summary>
        void UpdateDeviceSettings(BleDeviceSettings settings, string login);
        
        void Shutdown();
    }
}
