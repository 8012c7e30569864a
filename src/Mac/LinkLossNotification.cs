/*
 * Implements the link loss notification callbacks with empty bodies, so device lost, found and
 * forgotten notices have no effect.
 */
using Foundation;
using Valvavan.SDK;

namespace Valvavan.Mac
{
    public class LinkLossNotification : ILinkLossNotification
    {
        public void DeviceForgotten(BleDevice Device)
        {
        }

        public void DeviceFound()
        {
        }

        public void DeviceLost(BleDevice Device)
        {
        }
    }
}
