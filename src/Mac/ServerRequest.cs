/*
 * Request codes that HandlePortCallBack names in its log, grouped by hundreds: 1001–1007 general
 * and HID input, 1101 discovery, 1201 devices, 1301 password manager, 1401 logon, 1501 backup,
 * 1601 long operations, 1701 firmware and 1801 screen lock. The numbers cross the message port as
 * plain ints, so both ends must use the same values.
 */
namespace Valvavan.Mac
{
    public enum ServerRequest
    {
        Ping = 1001,

        StartProximityMonitoring = 1002,
        StopProximityMonitoring = 1003,

        // Control device via HID
        InputTextViaHid = 1004,
        InputPasswordViaHid = 1005,
        InputOtpViaHid = 1006,
        
        MakeSound = 1007,

        StartDiscovery = 1101,
        StopDiscovery = 1102,
        ConnectDiscoveredDevice = 1103,
        GetAdapterState = 1104,

        GetDevices = 1201,

        InitializeDevice = 1202,

        RemoveDevice = 1203,

        UnregisterDevice = 1204,

        UpdateDevice = 1205,
        GetStorageUsage = 1206,

        GetPmAccounts = 1301,
        GetPmLogins = 1302,

        SavePmAccount = 1303,
        RemovePmAccount = 1304,

        GetPmAccountsByAppInfo = 1305,
        ReadPasswordFromDevice = 1306,
        ReadOtpFromDevice = 1307,
        GetOtpAccountsByAppInfo = 1308,

        Logon = 1401,
        Logout = 1402,

        BackupDeviceData = 1501,
        RestoreDeviceData = 1502,
        IsHasBackupPassword = 1503,

        StopLongOperation = 1601,
        ReserveLongOperation = 1602,

        CheckForFirmwareUpdates = 1701,
        DownLoadFirmware = 1702,
        UpdateFirmware = 1703,
        SkipFirmwareUpdate = 1704,
        GetAvailableFwVersion = 1705,

        LockMac = 1801,
        UnlockMac = 1802,
    }
}
