namespace Valvavan.SDK
{
    /// <summary>
    /// Table numbers of the key's storage. The password manager tables lie in 33..126, the range
    /// BackupManager saves and restores; the timestamp table lies outside it.
    /// </summary>
    public enum StorageTable : short
    {
        TIMESTAMP = 2,
        LOGINS = 33,
        PM_PASSWORDS = 34,
        PM_ACCOUNTS = 35,
        PM_URLS = 36,
        OTP_SECRETS = 37,
        HID_SETTINGS = 38,
        PM_NFCLIST = 40,
        PM_PROXIMITYLIST = 41,
        PM_TAPLIST = 42,
        WINDOWS_CREDENTIALS = 43,
    }
}
