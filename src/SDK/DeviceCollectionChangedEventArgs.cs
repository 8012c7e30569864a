/*
 * Carries the device that BleDevicesManager added to or removed from its Devices list.
 */
using System;

namespace Valvavan.SDK
{
    public class DeviceCollectionChangedEventArgs : EventArgs
    {
        public BleDevice Device { get; }

        public DeviceCollectionChangedEventArgs(BleDevice device)
        {
            Device = device;
        }
    }
}
