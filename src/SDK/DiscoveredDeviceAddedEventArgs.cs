/*
 * Carries a key seen while scanning: its advertised name, its id and its signal strength as a
 * signed byte.
 */
using System;

namespace Valvavan.SDK
{
    public class DiscoveredDeviceAddedEventArgs : EventArgs
    {
        public string DeviceName { get; }
        public string Id { get; }
        public sbyte Rssi { get; }

        public DiscoveredDeviceAddedEventArgs(string deviceName, string id, sbyte rssi)
        {
            DeviceName = deviceName;
            Id = id;
            Rssi = rssi;
        }
    }
}
