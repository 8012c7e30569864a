/*
 * Carries one packet the key sent on its own: its event code and two parameter bytes. BleDevice
 * reads Param1 of an Rssi event as a signed byte.
 */
using System;

namespace Valvavan.Infrastructure
{
    public class DeviceEventReceivedEventArgs : EventArgs
    {
        public BleEventCode Code { get; }
        public byte Param1 { get; }
        public byte Param2 { get; }

        public DeviceEventReceivedEventArgs(BleEventCode code, byte param1, byte param2)
        {
            Code = code;
            Param1 = param1;
            Param2 = param2;
        }
    }
}
