/*
 * Carries the new connection for ConnectionAdded; BleDevicesManager turns non-boot ones into
 * devices.
 */
using System;

namespace Valvavan.SDK
{
    public class ConnectionAddedEventArgs : EventArgs
    {
        public IBleConnection Connection { get; }

        public ConnectionAddedEventArgs(IBleConnection connection)
        {
            Connection = connection;
        }
    }
}
