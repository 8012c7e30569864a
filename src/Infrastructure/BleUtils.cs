using System;

namespace Valvavan.Infrastructure
{
    /// <summary>
    /// Rules of the key's radio side: which packets are events, how keys and their bootloaders are
    /// named ("Valvavan-1A2B3" and "ValvavanBoot-1A2B3"), and how an RSSI maps to a proximity.
    /// </summary>
    public static class BleUtils
    {
        const string DeviceNamePrefix = "Valvavan-";
        const string BootNamePrefix = "ValvavanBoot-";

        /// <summary> RSSI at or below this is proximity 0. </summary>
        const int FarRssi = -100;
        /// <summary> RSSI at or above this is proximity 100. </summary>
        const int NearRssi = -40;

        /// <summary> Event codes lie in 0xA0..0xDF; replies start with a message code below 0xA0. </summary>
        public static bool IsEvent(byte code)
        {
            return code >= 0xA0 && code < 0xE0;
        }

        public static bool IsValidDeviceName(string name)
        {
            return name != null && name.Length > DeviceNamePrefix.Length && name.StartsWith(DeviceNamePrefix, StringComparison.Ordinal);
        }

        public static bool IsBootName(string name)
        {
            return name != null && name.Length > BootNamePrefix.Length && name.StartsWith(BootNamePrefix, StringComparison.Ordinal);
        }

        /// <summary> The boot name carries the same suffix as the key's own name. </summary>
        public static bool IsBootNameOf(string bootName, string nonBootName)
        {
            return IsBootName(bootName) && IsValidDeviceName(nonBootName) &&
                bootName.Substring(BootNamePrefix.Length) == nonBootName.Substring(DeviceNamePrefix.Length);
        }

        /// <summary> Linear from 0 at -100 dBm to 100 at -40 dBm, rounded to whole steps. </summary>
        public static double RssiToProximity(int rssi)
        {
            double proximity = (rssi - FarRssi) * 100.0 / (NearRssi - FarRssi);
            return Math.Round(Math.Min(100, Math.Max(0, proximity)));
        }

        public static string GetHumanReadableDeviceType(byte deviceType)
        {
            return deviceType == 1 ? "Valvavan Key" : $"Unknown device type {deviceType}";
        }
    }
}
