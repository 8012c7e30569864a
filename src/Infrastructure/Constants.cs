using System;

namespace Valvavan.Infrastructure
{
    public static class Constants
    {
        /// <summary> What a key reports before its storage was ever stamped: Unix time 0. </summary>
        public static readonly DateTime UndefinedTimestamp = DateTime.UnixEpoch;

        /// <summary> How long a reading at or above the unlock proximity allows an unlock. </summary>
        public static readonly TimeSpan LastUnlockProximityValidityPeriod = TimeSpan.FromSeconds(10);

        /// <summary> How long after its last reading a disconnected key locks the workstation. </summary>
        public static readonly TimeSpan DelayBeforeWorkstationLockAfterDisconnect = TimeSpan.FromSeconds(5);

        /// <summary> How long the boosted RSSI readings are collected before a weak signal locks. </summary>
        public static readonly TimeSpan DelayBeforeWorkstationLock = TimeSpan.FromSeconds(3);

        /// <summary> How long after a logon the first firmware update check comes. </summary>
        public static readonly TimeSpan FirmwareUpdateCheckDelay = TimeSpan.FromSeconds(10);

        /// <summary> How often the firmware update check comes while a user is logged on. </summary>
        public static readonly TimeSpan FirmwareUpdateCheckPeriod = TimeSpan.FromDays(1);
    }
}
