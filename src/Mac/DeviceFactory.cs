/*
 * Implements IBleDeviceFactory by wrapping each given connection and log in a new BleDevice.
 */
using Valvavan.SDK;

namespace Valvavan.Mac
{
    public class DeviceFactory : IBleDeviceFactory
    {
        public BleDevice Create(IBleConnection connection, ILog log)
        {
            return new BleDevice(connection, log);
        }
    }
}
