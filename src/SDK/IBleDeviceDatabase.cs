/*
 * Persistence contract for device parameters. It lists and deletes by id, has separate Load and
 * Save pairs for a device, its link loss monitor and its proximity monitor, and raises Changed.
 */
using System;
using System.Collections.Generic;

namespace Valvavan.SDK
{
    public interface IBleDeviceDatabase
    {
        event EventHandler Changed;

        List<DeviceParameters> GetAll();
        DeviceParameters GetById(string id);
        void Delete(string id);

        void Load(BleDevice device);  // fills device from the stored data
        void Save(BleDevice device);  // stores device to the database

        void Load(ILinkLossMonitor monitor);
        void Save(ILinkLossMonitor monitor);

        void Load(IDeviceProximityMonitor monitor);
        void Save(IDeviceProximityMonitor monitor);
    }
}
