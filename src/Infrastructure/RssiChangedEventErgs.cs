/*
 * Empty event data; BleDevice raises RssiChanged with it after setting RSSI and Proximity.
 */
using System;

namespace Valvavan.Infrastructure
{
    public class RssiChangedEventErgs : EventArgs
    {
    }
}
