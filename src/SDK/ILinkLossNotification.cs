namespace Valvavan.SDK
{
    /// <summary> Link loss notification interface </summary>
    public interface ILinkLossNotification
    {
        /// <summary> Cold notify about losing connection with device </summary>
        void DeviceLost(BleDevice Device);

        /// <summary> Forgot about losing connection with device </summary>
        void DeviceForgotten(BleDevice Device);

        /// <summary> Cold notify about recovering connection with device </summary>
        void DeviceFound();
    }
}
