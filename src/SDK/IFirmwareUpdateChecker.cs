/*
 * Contract for firmware update checks, either run once with CheckAsync or scheduled by Start with
 * a delay and a period. Results come through UpdateAvailable and GetFirmwareUpdateForDevice.
 */
using Valvavan.Infrastructure;
using System;
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public interface IFirmwareUpdateChecker
    {
        event EventHandler UpdateAvailable;

        Task<int> CheckAsync(bool allowSkip);
        void Start(int delay, int period);
        void ChangeUpdateChannel(UpdateChannel updateChannel);
        /// <summary>
        /// Records a skipped version for each device id.
        /// </summary>
        void SkipVersion(string deviceId, Version version);
        FirmwareUpdateInfo GetFirmwareUpdateForDevice(BleDevice device);
        void Shutdown();
    }
}
