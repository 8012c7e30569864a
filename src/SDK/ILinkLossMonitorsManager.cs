/*
 * Contract for the set of link loss monitors, found by device or device id, with settings read and
 * updated by id. Global trusted-place and temporary-disable flags apply to all of them, and
 * TrustedPlaceChanged reports the first.
 */
using System;

namespace Valvavan.SDK
{
    public interface ILinkLossMonitorsManager
    {
        bool TrustedPlace { get; set;  }
        bool TemporaryDisabled { get; set; }

        event EventHandler TrustedPlaceChanged;

        ILinkLossMonitor FindMonitor(BleDevice device);
        ILinkLossMonitor FindMonitorById(string deviceId);

        void UpdateMonitorSettings(string deviceId, LinkLossSettings settings);
        LinkLossSettings GetSettings(string deviceId);

        void Shutdown();
    }
}
