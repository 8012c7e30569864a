/*
 * Adapter states reported by IBleConnectionManager.State, numbered from Unknown as 0.
 */
namespace Valvavan.SDK
{
    public enum BluetoothAdapterState
    {
        Unknown,
        Resetting,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn,
        LoadingKnownDevices,
    }
}
