/*
 * Carries no data; raising the event alone tells that a discovered key is gone.
 */
using System;

namespace Valvavan.SDK
{
    public class DiscoveredDeviceRemovedEventArgs : EventArgs
    {
    }
}
