/*
 * Event codes 1 to 10, kept apart from the request codes in ServerRequest, which start at 1001.
 */
namespace Valvavan.Mac
{
    public enum ServerEvent
    {
        DeviceDiscovered = 1,
        DeviceLost = 2,
        DiscoveryStopped = 3,
        AdapterStateChanged = 4,
        DevicesUpdated = 5,
        ProximityUpdated = 6,
        DeviceButtonPress = 7,
        PmAccountsChanged = 8,
        LongOperationUpdated = 9,
        FirmwareUpdateAvailable = 10,
    }
}
