/*
 * Carries the lost connection; BleDevicesManager matches it by reference to find the device to
 * drop.
 */
using System;

namespace Valvavan.SDK
{
    public class ConnectionRemovedEventArgs : EventArgs
    {
        public IBleConnection Connection { get; }

        public ConnectionRemovedEventArgs(IBleConnection connection)
        {
            Connection = connection;
        }
    }
}
