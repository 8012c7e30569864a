/*
 * Contract for one device's password manager store. It holds accounts and logins keyed by short,
 * HID settings by int, and lists of new, changed and deleted items. Lookups go by name, key, login
 * key or app info. Passwords and OTP codes are read from the device asynchronously, and accounts,
 * HID settings, backup and account passwords are saved back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    public interface IDevicePasswordManager
    {
        List<PmAccountModel> ChangedItems { get; }
        /// <summary>
        /// Deleted entries are kept as bare short keys, not as account models.
        /// </summary>
        List<short> DeletedItems { get; }
        string DeviceId { get; }
        Dictionary<int, HidSettingModel> HidSettings { get; }
        bool IsSupported { get; }
        List<PmLoginModel> Logins { get; }
        List<PmAccountModel> NewItems { get; }
        List<PmAccountModel> Accounts { get; }
        /// <summary>
        /// Holds the last time the stored data changed.
        /// </summary>
        DateTime StorageModificationTimestamp { get; }

        void Shutdown();

        Task DeleteAccountAsync(short key);

        PmAccountModel FindAccount(string name);
        PmAccountModel FindAccount(short key);
        PmAccountModel FindAccount(string name, short loginKey);
        PmAccountModel FindAccountByLoginKey(short loginKey);
        List<PmAccountModel> FindAccountsByAppInfo(AppInfo appInfo);
        List<PmAccountModel> FindAllOtpAccounts();

        PmLoginModel FindLogin(string login);
        PmLoginModel FindLogin(short key);

        List<PmAccountModel> FindOtpAccountsByAppInfo(AppInfo appInfo);
        List<PmAccountModel> FindOtpAccountsByLogin(string login);

        /// <summary>
        /// Array forms of the ChangedItems, DeletedItems and NewItems lists.
        /// </summary>
        PmAccountModel[] GetChangedItems();
        short[] GetDeletedItems();
        string GetLoginByKey(short key);
        PmAccountModel[] GetNewItems();

        Task<string> ReadOtpFromDeviceAsync(short accountKey);
        Task<string> ReadPasswordFromDeviceAsync(short key);

        /// <summary>
        /// Returns the key of the saved account as a short.
        /// </summary>
        Task<short> SaveAccountAsync(short key, string name, string password, string login, string otpSecret, string apps, string urls);
        Task SaveHidSettingAsync(short key, byte type, byte tableNo, short tableKey, byte userAction, byte flags, byte[] shortcut);

        /// <summary>
        /// Synchronous, unlike the backup password getter and setter below.
        /// </summary>
        bool IsHasBackupPassword();
        Task<string> GetBackupPasswordFromDeviceAsync();
        Task SaveBackupPasswordToDeviceAsync(string password);

        Task<string> GetAccountPasswordFromDeviceAsync();
        Task SaveAccountPasswordToDeviceAsync(string password);
    }
}
