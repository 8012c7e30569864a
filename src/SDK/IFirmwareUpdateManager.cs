/*
 * Starts a device firmware update from a file path, optionally including boot, or cancels it
 * within a timeout.
 */
namespace Valvavan.SDK
{
    public interface IFirmwareUpdateManager
    {
        void Cancel(int timeout);
        void Start(BleDevice device, bool updateBoot, string path);
    }
}
