using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.Infrastructure;
using Valvavan.SDK.Web;

namespace Valvavan.SDK
{
    /// <summary>
    /// Asks the web portal for its firmware list and finds, for each key, the newest firmware for
    /// its device type that is newer than the key's own. A version the user skipped for a key is
    /// remembered in the key/value parameters and left out of checks that allow skipping.
    /// </summary>
    public class FirmwareUpdateChecker : Logger, IFirmwareUpdateChecker
    {
        /// <summary> An entry of the portal's firmware list: an update for every key of its device type. </summary>
        class FirmwareEntry : FirmwareUpdateInfo
        {
            public byte DeviceType { get; set; }

            public FirmwareUpdateInfo ForDevice(string deviceId)
            {
                var info = (FirmwareUpdateInfo)MemberwiseClone();
                info.DeviceId = deviceId;
                return info;
            }
        }

        readonly IBleDevicesManager devicesManager;
        readonly Dictionary<string, FirmwareUpdateInfo> updates = new Dictionary<string, FirmwareUpdateInfo>();
        UpdateChannel updateChannel;
        Timer timer;

        public event EventHandler UpdateAvailable;

        public FirmwareUpdateChecker(ILog log, IBleDevicesManager devicesManager)
            : base(nameof(FirmwareUpdateChecker), log)
        {
            this.devicesManager = devicesManager;
        }

        /// <summary>
        /// Returns the number of keys with an update, and raises UpdateAvailable when there is
        /// one. GetFirmwareUpdateForDevice then gives each key's update.
        /// </summary>
        public async Task<int> CheckAsync(bool allowSkip)
        {
            var entries = await WebApiClient.GetAsync<List<FirmwareEntry>>($"api/firmware?channel={(int)updateChannel}") ?? new List<FirmwareEntry>();

            var found = new Dictionary<string, FirmwareUpdateInfo>();
            foreach (var device in devicesManager.Devices)
            {
                FirmwareEntry newest = entries
                    .Where(x => x.DeviceType == device.DeviceType && Version.Parse(x.Version) > device.FirmwareVersion)
                    .OrderByDescending(x => Version.Parse(x.Version))
                    .FirstOrDefault();

                if (newest == null || (allowSkip && IsSkipped(device.Id, Version.Parse(newest.Version))))
                    continue;

                found[device.Id] = newest.ForDevice(device.Id);
            }

            lock (updates)
            {
                updates.Clear();
                foreach (var update in found)
                    updates.Add(update.Key, update.Value);
            }

            if (found.Count > 0)
                UpdateAvailable?.Invoke(this, EventArgs.Empty);

            return found.Count;
        }

        /// <summary> Checks after delay ms, then every period ms, allowing skipped versions. </summary>
        public void Start(int delay, int period)
        {
            timer?.Dispose();
            timer = new Timer(async state =>
            {
                try
                {
                    await CheckAsync(true);
                }
                catch (Exception ex)
                {
                    WriteLine(ex);
                }
            }, null, delay, period);
        }

        public void ChangeUpdateChannel(UpdateChannel updateChannel)
        {
            this.updateChannel = updateChannel;
        }

        public void SkipVersion(string deviceId, Version version)
        {
            ValvavanCore.KeyValueParameterDatabase.Save(GetSkipKey(deviceId), version.ToString(3));
        }

        /// <summary> The update the last check found for the key, or null. </summary>
        public FirmwareUpdateInfo GetFirmwareUpdateForDevice(BleDevice device)
        {
            lock (updates)
            {
                updates.TryGetValue(device.Id, out FirmwareUpdateInfo info);
                return info;
            }
        }

        public void Shutdown()
        {
            timer?.Dispose();
            timer = null;
        }

        static bool IsSkipped(string deviceId, Version version)
        {
            string skipped = ValvavanCore.KeyValueParameterDatabase.Get(GetSkipKey(deviceId));
            return skipped != null && Version.Parse(skipped) >= version;
        }

        static string GetSkipKey(string deviceId)
        {
            return $"SkippedFirmwareVersion.{deviceId}";
        }
    }
}
