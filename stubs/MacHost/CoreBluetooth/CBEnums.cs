// Stand-in for CoreBluetooth's state and write-type enums (macOS), used by the daemon to follow the
// Bluetooth adapter and its links to the keys.
namespace CoreBluetooth
{
    public enum CBCentralManagerState
    {
        Unknown,
        Resetting,
        Unsupported,
        Unauthorized,
        PoweredOff,
        PoweredOn,
    }

    public enum CBPeripheralState
    {
        Disconnected,
        Connecting,
        Connected,
    }

    public enum CBCharacteristicWriteType
    {
        WithResponse,
        WithoutResponse,
    }
}
