/*
 * Plain settable properties for one saved key, with no logic or checks of its own; every field,
 * including the nested settings objects, is filled and read by whatever stores known keys.
 */
using System;

namespace Valvavan.SDK
{
    /// <summary> What the settings file keeps of a known key. </summary>
    public class DeviceParameters
    {
        public string Id { get; set; }
        public bool IsDefault { get; set; }
        public string Name { get; set; }
        public byte DeviceType { get; set; }
        public string FirmwareVersion { get; set; }
        public string SerialNo { get; set; }
        public string MAC { get; set; }
        public string SoftdeviceVersion { get; set; }
        public string BootloaderVersion { get; set; }
        public DateTime LastSeen { get; set; }
        public string UserLogin { get; set; }
        public LinkLossSettings LinkLossSettings { get; set; }
        public ProximityMonitorSettings ProximityMonitorSettings { get; set; }
    }
}
