/*
 * Forwards a user session's callbacks to the Daemon. Key presses, device property and proximity
 * changes, long operation updates and password manager account changes become daemon
 * notifications. Firmware update notices pass only for the user's own devices, and discovery and
 * adapter state callbacks are ignored.
 */
using Valvavan.Infrastructure;
using Valvavan.SDK;

namespace Valvavan.Mac
{
    public class ServiceClientSession : UserSession
    {
        private readonly Daemon daemon;

        public ServiceClientSession(string login, Daemon daemon, ILog log, IFirmwareUpdateChecker firmwareUpdateChecker)
            : base(login, log, firmwareUpdateChecker)
        {
            this.daemon = daemon;
        }

        protected override void OnDeviceAccountsChanged(BleDevice device)
        {
            // Routes through the NotifyAboutPmAccountsChanges override below, so account changes
            // reach the daemon by one path.
            IDevicePasswordManager dpm = GetDevicePasswordManager(device.Id);
            NotifyAboutPmAccountsChanges(dpm);
        }

        public override void OnFirmwareUpdateAvailable(FirmwareUpdateInfo info)
        {
            // Updates for devices that IsMyDevice rejects are dropped.
            if (IsMyDevice(info.DeviceId))
            {
                daemon.OnFirmwareUpdateAvailable(info);
            }
        }

        public override void OnLongOperationUpdated(LongOperation longOperation)
        {
            daemon.OnLongOperationUpdated(longOperation);
        }

        protected override void OnDeviceKeyPress(BleDevice device, int code)
        {
            // The int code is cast without a range check, so an unknown code arrives as its bare
            // number.
            daemon.OnDeviceButtonPress(device.Id, (ButtonPressCode)code);
        }

        protected override void OnDevicePropertiesUpdated(BleDevice device)
        {
            // Only a signal is sent; which device changed is not passed on.
            daemon.OnDevicesUpdated();
        }

        public override void OnDeviceDiscovered(string id, string deviceName, sbyte rssi)
        {
            // nothing to do
        }

        protected override void OnDeviceProximityUpdated(BleDevice device, double proximity)
        {
            // The device and the proximity value are dropped, so the daemon only learns that
            // something changed.
            daemon.OnProximityUpdated();
        }

        public override void OnBleAdapterStateChanged(bool isOn)
        {
            // nothing to do
        }

        protected override void NotifyAboutPmAccountsChanges(IDevicePasswordManager dpm)
        {
            daemon.NotifyAboutPmAccountsChanges(dpm);
        }
    }
}
