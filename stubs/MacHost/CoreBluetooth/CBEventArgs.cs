// Stand-in for CoreBluetooth's event argument classes (macOS): what the central and peripheral
// callbacks hand to the daemon's Bluetooth connection code.
using System;
using Foundation;

namespace CoreBluetooth
{
    public class CBDiscoveredPeripheralEventArgs : EventArgs
    {
        public CBPeripheral Peripheral { get; }
        public NSDictionary AdvertisementData { get; }
        public NSNumber RSSI { get; }

        public CBDiscoveredPeripheralEventArgs(CBPeripheral peripheral, NSDictionary advertisementData, NSNumber rssi)
        {
            Peripheral = peripheral;
            AdvertisementData = advertisementData;
            RSSI = rssi;
        }
    }

    public class CBPeripheralEventArgs : EventArgs
    {
        public CBPeripheral Peripheral { get; }

        public CBPeripheralEventArgs(CBPeripheral peripheral)
        {
            Peripheral = peripheral;
        }
    }

    /// <summary> The error is not kept: the daemon never reads it, and the simulation passes null. </summary>
    public class CBPeripheralErrorEventArgs : EventArgs
    {
        public CBPeripheral Peripheral { get; }

        public CBPeripheralErrorEventArgs(CBPeripheral peripheral, NSError error)
        {
            Peripheral = peripheral;
        }
    }

    /// <summary> Never raised by the simulation (it does not restore state); the daemon reads nothing from it. </summary>
    public class CBWillRestoreEventArgs : EventArgs
    {
        public CBWillRestoreEventArgs(NSDictionary state)
        {
        }
    }

    public class CBServiceEventArgs : EventArgs
    {
        public CBService Service { get; }

        public CBServiceEventArgs(CBService service)
        {
            Service = service;
        }
    }

    public class CBCharacteristicEventArgs : EventArgs
    {
        public CBCharacteristic Characteristic { get; }

        public CBCharacteristicEventArgs(CBCharacteristic characteristic)
        {
            Characteristic = characteristic;
        }
    }
}
