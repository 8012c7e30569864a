/*
 * Outcome of ConnectDiscoveredDeviceAsync in IBleConnectionManager; Success has the value 0, and
 * each failure has its own value.
 */
namespace Valvavan.SDK
{
    public enum BleDeviceConnectResult
    {
        Success,
        ConnectionTimeout,
        ResponseTimeout,
        DeviceDisconnected,
        InvalidConfirmValue,
        BondingNotSupported,
        DeviceIsNotDiscovered,
        ConnectionLimitExceeded,
        InternalError
    }
}
