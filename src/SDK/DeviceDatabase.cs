/*
 * Keeps an in-memory list of per-device parameter records and copies values between those records
 * and live objects: BleDevice details, link-loss monitor settings and proximity monitor settings.
 * Every public method takes the same lock. GetById is the shared lookup; when no record matches it
 * creates one, and it fills in any missing settings objects. The Save methods and Delete raise
 * Changed while still holding the lock, so a handler that persists the list sees a consistent
 * state; GetAll, GetById and the Load methods never raise it. The list given to the constructor is
 * the one modified in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Valvavan.SDK;

namespace Valvavan.SDK
{
    public class DeviceDatabase : IBleDeviceDatabase
    {
        /// <summary>
        /// The caller's list reference is kept as is, so GetById and Delete change that same list.
        /// Ids match by exact, case-sensitive string equality.
        /// </summary>
        List<DeviceParameters> devices; // List of known devices

        public event EventHandler Changed;

        /// <summary>
        /// Guards devices. C# locks are re-entrant, so Save and Load can call GetById while already
        /// holding this lock.
        /// </summary>
        readonly object locker = new object();              

        public DeviceDatabase(List<DeviceParameters> devices)
        {
            this.devices = devices;
        }
        
        public List<DeviceParameters> GetAll()
        {
            lock (locker)
            {
                // Returns a new list so callers can enumerate it without the lock, but the records
                // inside are the same objects held here.
                return devices.ToList();
            }
        }

        public DeviceParameters GetById(string id)
        {
            lock (locker)
            {
                DeviceParameters p = devices.FirstOrDefault(x => x.Id == id);
                // An unknown id is added as a fresh record, so a plain lookup can grow the list.
                if (p == null)
                {
                    p = new DeviceParameters { Id = id };
                    devices.Add(p);
                }
                // Records created above, or stored without these objects, get defaults here, so
                // callers can use LinkLossSettings and ProximityMonitorSettings without null
                // checks.
                if (p.LinkLossSettings == null)
                    p.LinkLossSettings = new LinkLossSettings();
                if (p.ProximityMonitorSettings == null)
                    p.ProximityMonitorSettings = new ProximityMonitorSettings();

                return p;
            }
        }

        public void Save(BleDevice device)
        {
            lock (locker)
            {
                DeviceParameters p = GetById(device.Id);
                // Clearing IsDefault is what lets Load(BleDevice) copy this record back onto a
                // device later.
                p.IsDefault = false;
                p.Name = device.Name;
                p.DeviceType = device.DeviceType;
                p.FirmwareVersion = device.FirmwareVersion.ToString(3);
                p.SerialNo = device.SerialNo;
                p.MAC = device.MAC;
                p.SoftdeviceVersion = device.SoftdeviceVersion.ToString(3);
                p.BootloaderVersion = device.BootloaderVersion.ToString(3);
                p.LastSeen = device.LastSeen;
                p.UserLogin = device.UserLogin;

                // Raised inside the lock, so handlers run while other threads wait on this
                // database.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Load(BleDevice device)
        {
            lock (locker)
            {
                // Uses FirstOrDefault rather than GetById, so loading never creates a record. An
                // unknown id, or a record still marked IsDefault, leaves the device untouched.
                DeviceParameters p = devices.FirstOrDefault(x => x.Id == device.Id);
                if (p != null && !p.IsDefault)
                {
                    // A blank stored name keeps the device's current name; every other field is
                    // overwritten even when the stored value is empty.
                    if (!string.IsNullOrWhiteSpace(p.Name))
                        device.Name = p.Name;
                    device.DeviceType = p.DeviceType;
                    // A null stored version becomes 0.0.0, while a stored string that is not a
                    // valid version makes the Version constructor throw.
                    device.FirmwareVersion = new Version(p.FirmwareVersion ?? "0.0.0");
                    device.SerialNo = p.SerialNo;
                    device.MAC = p.MAC;
                    device.SoftdeviceVersion = new Version(p.SoftdeviceVersion ?? "0.0.0");
                    device.BootloaderVersion = new Version(p.BootloaderVersion ?? "0.0.0");
                    device.LastSeen = p.LastSeen;
                    device.UserLogin = p.UserLogin;
                }
            }
        }

        public void Load(ILinkLossMonitor monitor)
        {
            lock (locker)
            {
                // GetById may add a record for an unseen device here without raising Changed.
                var p = GetById(monitor.Device.Id);
                monitor.IsEnabled = p.LinkLossSettings.IsEnabled;
                monitor.UseTrustedPlaces = p.LinkLossSettings.UseTrustedPlaces;
                monitor.SoundOnValvavanKey = p.LinkLossSettings.SoundOnValvavanKey;
                monitor.RingtoneId = p.LinkLossSettings.RingtoneId;
                monitor.Proximity = p.LinkLossSettings.Proximity;
            }
        }

        public void Save(ILinkLossMonitor monitor)
        {
            lock (locker)
            {
                var p = GetById(monitor.Device.Id);
                p.LinkLossSettings.IsEnabled = monitor.IsEnabled;
                p.LinkLossSettings.UseTrustedPlaces = monitor.UseTrustedPlaces;
                p.LinkLossSettings.SoundOnValvavanKey = monitor.SoundOnValvavanKey;
                p.LinkLossSettings.RingtoneId = monitor.RingtoneId;
                p.LinkLossSettings.Proximity = monitor.Proximity;

                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Load(IDeviceProximityMonitor monitor)
        {
            lock (locker)
            {
                var p = GetById(monitor.Device.Id);
                monitor.SetSettings(p.ProximityMonitorSettings);
            }
        }

        public void Save(IDeviceProximityMonitor monitor)
        {
            lock (locker)
            {
                var p = GetById(monitor.Device.Id);
                // The whole settings object is replaced by the one GetSettings builds, so any
                // field it does not fill is lost from the record.
                p.ProximityMonitorSettings = monitor.GetSettings();

                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Delete(string id)
        {
            lock (locker)
            {
                // For an unknown id, GetById first adds a record that the next line removes. The
                // list ends up unchanged, but Changed is still raised.
                var p = GetById(id);
                devices.Remove(p);

                Changed?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
