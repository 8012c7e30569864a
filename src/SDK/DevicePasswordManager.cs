/*
 * Keeps an in-memory copy of the password-manager tables on a BLE device's storage: accounts,
 * logins, app and URL associations, OTP references and HID settings. It writes edits back through
 * BleDbStorage. A load starts when the device raises StorageChanged or when IsReady changes. Only
 * one load runs at a time, on a background task under the device lock, and a modification
 * timestamp lets it skip re-reading storage that has not changed. Queries read the lists under
 * their own locks or read copies of them. Save and delete methods change the device first and then
 * the lists, and they queue account changes for the GetNewItems, GetChangedItems and
 * GetDeletedItems drains.
 */
using Valvavan.Infrastructure;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Valvavan.SDK
{
    /// <summary>
    /// Each instance serves one device and one apps table; appsTableNo selects which platform table
    /// holds the app associations for accounts.
    /// </summary>
    public sealed class DevicePasswordManager : Logger, IDevicePasswordManager
    {
        readonly BleDevice device;
        /// <summary>
        /// Guards only the check-and-set of device.State in LoadAsync, so two triggers arriving
        /// together cannot both start a load.
        /// </summary>
        readonly object stateLocker = new object();
        /// <summary>
        /// The logins and accounts lists are also used as their own lock objects, because the
        /// background load fills them while callers query them.
        /// </summary>
        readonly List<PmLoginModel> logins = new List<PmLoginModel>();
        readonly List<PmAccountModel> accounts = new List<PmAccountModel>();
        /// <summary>
        /// Keyed by HID setting slot; after a load, slots 1 to 8 always exist, plus any further
        /// keys the device holds.
        /// </summary>
        readonly Dictionary<int, HidSettingModel> hidSettings = new Dictionary<int, HidSettingModel>();
        /// <summary>
        /// When set, a load fetches only the accounts whose URL record matches this value, instead
        /// of the full tables.
        /// </summary>
        readonly string searchUrl;
        readonly short appsTableNo;
        readonly BleDbStorage storage;
        /// <summary>
        /// Set by Shutdown; LoadAsync returns early when it is set, and the login, account and URL
        /// read loops stop on it.
        /// </summary>
        bool canceled;

        public List<PmAccountModel> Accounts { get { return accounts; } }
        public List<PmLoginModel> Logins { get { return logins; } }
        public Dictionary<int, HidSettingModel> HidSettings { get { return hidSettings; } }

        /// <summary>
        /// These three lists collect account changes between drains; the Get*Items methods copy
        /// them out and empty them.
        /// </summary>
        public List<PmAccountModel> NewItems { get; private set; } = new List<PmAccountModel>();
        public List<PmAccountModel> ChangedItems { get; private set; } = new List<PmAccountModel>();
        public List<short> DeletedItems { get; private set; } = new List<short>();

        public bool IsSupported
        {
            get { return device.IsSupportsDynamicStorage; }
        }

        public string DeviceId
        {
            get { return device.Id; }
        }

        /// <summary>
        /// Holds the device timestamp seen at the end of the last successful load; HasChanges
        /// compares it with the next one read.
        /// </summary>
        public DateTime StorageModificationTimestamp { get; private set; }

        public DevicePasswordManager(ILog log, BleDevice device, short appsTableNo, string searchUrl)
            : base("DevicePasswordManager", log)
        {
            this.device = device;
            this.appsTableNo = appsTableNo;
            this.searchUrl = searchUrl;
            this.storage = new BleDbStorage(device);

            // Subscribing here means a load starts as soon as the device reports IsReady or a
            // storage change; Shutdown removes both handlers.
            device.PropertyChanged += Device_PropertyChanged;
            device.StorageChanged += Device_StorageChanged;
        }

        void Device_StorageChanged(object sender, EventArgs e)
        {
            LoadAsync();
        }

        void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any change of IsReady starts a load attempt; LoadAsync itself returns at once if the
            // device is not ready.
            if (e.PropertyName == nameof(BleDevice.IsReady))
                LoadAsync();
        }

        public void Shutdown()
        {
            // Setting the flag before unsubscribing also stops the retry started by a failed load,
            // because that retry goes through LoadAsync.
            canceled = true;

            device.PropertyChanged -= Device_PropertyChanged;
            device.StorageChanged -= Device_StorageChanged;
        }

        void LoadAsync()
        {
            // A canceled manager or a device that is not ready never starts a load, and a pending
            // retry ends here.
            if (canceled || !device.IsReady)
                return;

            lock (stateLocker)
            {
                // A load already in progress makes this call a no-op; the state becomes Loaded or
                // Error later, and any other state lets a new load begin.
                if (device.State == LoadState.Loading)
                    return;

                device.State = LoadState.Loading;
            }

            // Do it in the background, don't wait for completion
            Task.Run(async () =>
            {
                bool lockTaken = false;
                try
                {
                    // The device lock is held across the whole load, so reads and the timestamp
                    // write below do not interleave with other users of the device.
                    device.Lock(ref lockTaken, 5000);

                    // Read first, so HasChanges can decide whether the full tables need to be read
                    // again.
                    DateTime timestampFromDevice = await ReadTimestampFromDevice();

                    // Search accounts by url
                    if (searchUrl != null)
                    {
                        // Search mode reloads on every trigger, whatever the timestamp says,
                        // because it replaces the lists with the current matches.
                        await LoadPasswordsByUrl();
                    }
                    // Load accounts and logins
                    else if (HasChanges(timestampFromDevice))
                    {
                        // Logins must be loaded before accounts, because LoadAccounts fills each
                        // account's login text through FindLogin.
                        await LoadLogins();
                        await LoadAccounts();
                        await LoadHidSettings();
                    }

                    // This runs after loading so FindAccount can see whether the
                    // "##account_password" entry already exists on the key before creating it. A
                    // search by url loads only its matches, which cannot show that.
                    if (searchUrl == null)
                        await UpdateAccountPasswordOnDevice();
                    // An undefined device timestamp gets a fresh value here, and the value read
                    // back becomes the new baseline for HasChanges.
                    timestampFromDevice = await UpdateTimestampOnDevice(timestampFromDevice);

                    this.StorageModificationTimestamp = timestampFromDevice;

                    // State is set before Unlock, so a trigger that arrives as soon as the lock is
                    // free sees Loaded and may start a new load.
                    device.State = LoadState.Loaded;

                    // Unlock is called in both the success and the failure branches, with the
                    // lockTaken flag that Lock filled in.
                    device.Unlock(lockTaken);
                }
                catch (Exception ex)
                {
                    WriteLine(ex, LogErrorSeverity.Error);

                    // Error is not Loading, so the retry below passes the guard in LoadAsync.
                    device.State = LoadState.Error;
                    device.Unlock(lockTaken);

                    // Turns out, we don't always have correct information by the time DevicePasswordManager is created
                    // Try to reload accounts after a timeout
                    await Task.Delay(3000);
                    // The retry runs after a delay of 3000 ms (Task.Delay counts milliseconds) and
                    // stops once the manager is canceled or the device is no longer ready.
                    this.LoadAsync();
                }
            });
        }

        async Task<DateTime> ReadTimestampFromDevice()
        {
            // Firmware older than 1.2.6 yields DateTime.MinValue, which HasChanges always treats
            // as changed, so such devices do a full reload on every trigger.
            if (device.FirmwareVersion < new Version(1, 2, 6))
                return DateTime.MinValue;

            try
            {
                return await storage.GetModificationTimestampAsync();
            }
            catch (ValvavanException ex) when (ex.ErrorCode == ValvavanErrorCode.NoData)
            {
                // A device with no timestamp record is treated the same way as old firmware:
                // MinValue forces a full reload.
                return DateTime.MinValue;
            }
        }

        async Task<DateTime> UpdateTimestampOnDevice(DateTime timestampFromDevice)
        {
            // Only the undefined marker causes a write; MinValue from old firmware or a missing
            // record is passed back unchanged.
            if (timestampFromDevice == Constants.UndefinedTimestamp)
            {
                // The new value is current UTC in Unix time; reading it back makes the returned
                // value match what the device itself reports.
                long newTimestamp = ConvertUtils.ConvertToUnixTime(DateTime.UtcNow);
                await storage.WriteAsync((short)StorageTable.TIMESTAMP, 6, newTimestamp);
                return await storage.GetModificationTimestampAsync();
            }

            return timestampFromDevice;
        }

        bool HasChanges(DateTime timestampFromDevice)
        {
            // Returns true when the device value differs from the last one loaded, or when it is
            // one of the two sentinels. Example: last load 10:00 and device 10:00 gives false, so
            // the tables are not read; device 10:05 gives true.
            return this.StorageModificationTimestamp != timestampFromDevice ||
                timestampFromDevice == Constants.UndefinedTimestamp ||
                timestampFromDevice == DateTime.MinValue;
        }

        async Task LoadLogins()
        {
            // Each lock is held only for a single list operation, never across an await, so
            // readers may see a list that is only partly filled while loading is under way.
            lock (logins)
                logins.Clear();

            Tuple<short, string> tuple = await storage.GetFirstRecordAsStringAsync((short)StorageTable.LOGINS);
            // A null tuple marks the end of the table; the loop walks it in storage order by
            // calling GetNext after GetFirst.
            while (tuple != null && !canceled)
            {
                lock (logins)
                    logins.Add(new PmLoginModel(tuple.Item1, tuple.Item2));
                tuple = await storage.GetNextRecordAsStringAsync();
            }
        }

        /// <summary>
        /// Each reload replaces the accounts and logins with the matches of the search.
        /// </summary>
        async Task LoadPasswordsByUrl()
        {
            // Both lists are emptied first, so after the load they hold only the matches and the
            // logins those matches use.
            lock (logins)
                logins.Clear();
            lock (accounts)
                accounts.Clear();

            // Search by url and get record ID from the accounts table
            Tuple<short, string> tuple = await storage.LookupFirstStringAsync((short)StorageTable.PM_URLS, 2, searchUrl);
            while (tuple != null && !canceled)
            {
                // The lookup returns the key of the matching URL record; its data starts with the
                // key of the owning account.
                short urlsKey = tuple.Item1;
                // Get account and login IDs
                Tuple<short, string> urlsTuple = await GetUrlsAsync(urlsKey);
                short accountKey = urlsTuple.Item1;
                string urls = urlsTuple.Item2;

                // Read record from the accounts table
                byte[] data = await storage.ReadAsync((short)StorageTable.PM_ACCOUNTS, accountKey);

                if (data != null)
                {
                    // Same layout as in LoadAccounts: 2-byte login key, 2-byte OTP key, then the
                    // UTF-8 name from byte 4 to the end.
                    short loginKey = BitConverter.ToInt16(data, 0);
                    short otpKey = BitConverter.ToInt16(data, 2);
                    string name = Encoding.UTF8.GetString(data, 4, data.Length - 4);

                    if (loginKey < 0)
                        loginKey = 0; // Fix bug in PM Create

                    if (otpKey < 0)
                        otpKey = 0;

                    // Get login
                    string login = await storage.ReadStringAsync((short)StorageTable.LOGINS, loginKey);
                    // Only logins with a positive key are listed, so accounts without a login add
                    // nothing to the logins list.
                    if (loginKey > 0)
                        lock (logins)
                            logins.Add(new PmLoginModel(loginKey, login));

                    // Apps are not looked up in search mode; the apps key is -1 here, which the
                    // AppsKey > 0 check in DeleteAccountAsync then skips.
                    lock (accounts)
                        accounts.Add(new PmAccountModel(device.Id, accountKey, name, loginKey, login, -1, null, urlsKey, urls, otpKey));
                }

                tuple = await storage.LookupNextStringAsync();
            }
        }

        async Task<Tuple<short, string>> GetAppsAsync(short appsKey)
        {
            byte[] data = await storage.ReadAsync(appsTableNo, appsKey);
            // BitConverter decodes the first two bytes in the machine's byte order; the rest of
            // the record is the UTF-8 apps text.
            short accountKey = BitConverter.ToInt16(data, 0);
            string apps = Encoding.UTF8.GetString(data, 2, data.Length - 2);

            return new Tuple<short, string>(accountKey, apps.Trim());
        }

        async Task<Tuple<short, string>> GetUrlsAsync(short urlsKey)
        {
            byte[] data = await storage.ReadAsync((short)StorageTable.PM_URLS, urlsKey);
            short accountKey = BitConverter.ToInt16(data, 0);
            string urls = Encoding.UTF8.GetString(data, 2, data.Length - 2);
            // Normalization makes URLs read from the device comparable with those written by
            // SaveAccountAsync, which normalizes in the same way.
            urls = Utils.NormalizeUrlList(urls);

            return new Tuple<short, string>(accountKey, urls);
        }

        Tuple<short, string> GetAppsOrUrlsFromData(byte[] data)
        {
            // Shared decoder for app and URL records: a 2-byte owning account key followed by
            // UTF-8 text. A 2-byte record therefore gives an empty string.
            short accountKey = BitConverter.ToInt16(data, 0);
            string apps = Encoding.UTF8.GetString(data, 2, data.Length - 2);
            apps = Utils.NormalizeUrlList(apps); // We use Urls convertion for Apps and Urls because these strings are stored without protocol part
            return new Tuple<short, string>(accountKey, apps);
        }

        async Task LoadAccounts()
        {
            lock (accounts)
                accounts.Clear();

            // Loading base accounts

            // Record format:
            // HH - loginKey (2 bytes, Int16)
            // HH - otpSecretKey (2 bytes, Int16)
            // N  - name (string, variable length)
            Tuple<short, byte[]> tuple = await storage.GetFirstRecordAsync((short)StorageTable.PM_ACCOUNTS);
            while (tuple != null && !canceled)
            {
                var accountKey = tuple.Item1;
                // Example: a 7-byte record whose first two bytes give 5 and the next two give 0,
                // followed by "Git", becomes loginKey 5, otpKey 0 and name "Git".
                var loginKey = BitConverter.ToInt16(tuple.Item2, 0);
                var otpKey = BitConverter.ToInt16(tuple.Item2, 2);
                string name = Encoding.UTF8.GetString(tuple.Item2, 4, tuple.Item2.Length - 4);

                // Negative keys are stored as 0, and 0 means the account has no login or no OTP
                // secret.
                if (loginKey < 0)
                    loginKey = 0; // Fix bug in PM Create

                if (otpKey < 0)
                    otpKey = 0;

                // The login text comes from the list LoadLogins filled; a key with no matching
                // login leaves the text null.
                var login = FindLogin(loginKey)?.Login;

                lock (accounts)
                    accounts.Add(new PmAccountModel(device.Id, accountKey, name, loginKey, login, 0, null, 0, null, otpKey));

                tuple = await storage.GetNextRecordAsync();
            }

            // Loading apps assigned to this account
            // Record format:
            // HH - accountKey (2 bytes, Int16)
            // N  - applications (string, variable length)
            Dictionary<short, short> appsMap = new Dictionary<short, short>();
            tuple = await storage.GetFirstRecordAsync(this.appsTableNo);
            while (tuple != null && !canceled)
            {
                var fullAppsIndex = tuple.Item1;
                // Each apps record names its owning account; records whose account is not in the
                // list are ignored.
                Tuple<short, string> t = GetAppsOrUrlsFromData(tuple.Item2);
                var accountKey = t.Item1;
                string apps = t.Item2;

                var account = FindAccount(accountKey);
                if (account != null)
                {
                    // The record's own storage key is kept, so later saves and deletes can address
                    // this apps record directly.
                    account.AppsKey = fullAppsIndex;
                    account.Apps = apps;
                    // Each map keeps the record key per account; when several records name the
                    // same account, the last one read wins, in the account as well as in the map.
                    appsMap[accountKey] = fullAppsIndex;
                }

                tuple = await storage.GetNextRecordAsync();
            }

            // Loading urls assigned to this account
            // Record format:
            // HH - accountKey (2 bytes, Int16)
            // N  - urls (string, comma-separated, variable length)
            Dictionary<short, short> urlsMap = new Dictionary<short, short>();
            tuple = await storage.GetFirstRecordAsync((short)StorageTable.PM_URLS);
            while (tuple != null && !canceled)
            {
                var urlsKey = tuple.Item1;
                Tuple<short, string> t = GetAppsOrUrlsFromData(tuple.Item2);
                var accountKey = t.Item1;
                string urls = t.Item2;

                var account = FindAccount(accountKey);
                if (account != null)
                {
                    // Same pattern as the apps pass: the URL record key and normalized text are
                    // attached to the owning account.
                    account.UrlsKey = urlsKey;
                    account.Urls = urls;
                    urlsMap[accountKey] = urlsKey;
                }

                tuple = await storage.GetNextRecordAsync();
            }
        }

        async Task LoadHidSettings()
        {
            // The HID settings are rebuilt from scratch, so keys removed on the device do not
            // survive a reload.
            ClearHidSettings();

            // Four bytes is below the six-byte minimum of AddHidSetting, so each default slot
            // becomes an Unknown entry.
            var defaultData = new byte[4] { 0, 0, 0, 0 };
            // Slots 1 to 8 always get an entry, so lookups for them find a value even when the
            // device has no record for a slot.
            for (short keyType = 1; keyType <= 8; keyType++)
            {
                AddHidSetting(keyType, defaultData);
            }

            // Record format:
            //    B   - Hid Data Type
            //    B   - tableNo
            //    HH  - tableKey
            //    B   - user action
            //    B   - flags/options
            //    N   - shortcut
            //    B   - __RESERVED__
            Tuple<short, byte[]> tuple = await storage.GetFirstRecordAsync((short)StorageTable.HID_SETTINGS);
            // Device records overwrite the default entries with the same key; this loop does not
            // check the canceled flag.
            while (tuple != null)
            {
                AddHidSetting(tuple.Item1, tuple.Item2);
                tuple = await storage.GetNextRecordAsync();
            }
        }

        /// <summary>
        /// Decodes one HID record into the dictionary, replacing any entry with the same key.
        /// Records shorter than the six-byte header become Unknown.
        /// </summary>
        void AddHidSetting(short key, byte[] data)
        {
            // Example: an 8-byte record gives type data[0], table data[1], item key from bytes 2
            // and 3, action data[4], flags data[5] and a 2-byte shortcut; a 6-byte record gives an
            // empty shortcut.
            if (data.Length >= 6)
            {
                // Read Hid Data Type
                var dataType = (HidDataType)data[0];

                // Read Table No
                var tableNo = data[1];

                // Read Item Key
                var itemKey = BitConverter.ToInt16(data, 2);

                // Read User Action
                var action = (HidUserAction)data[4];

                // Read Flags (options)
                var flags = data[5];

                // Read Shortcut
                var shortcut = new byte[data.Length - 6];
                Buffer.BlockCopy(data, 6, shortcut, 0, shortcut.Length);

                hidSettings[key] = new HidSettingModel(dataType, tableNo, itemKey, action, flags, shortcut);
            }
            else
            {
                hidSettings[key] = new HidSettingModel(HidDataType.Unknown, 0, 0, HidUserAction.Unknown, 0, null);
            }
        }

        void ClearHidSettings()
        {
            hidSettings.Clear();
        }

        public async Task SaveHidSettingAsync(short key, byte type, byte tableNo, short tableKey, byte userAction, byte flags, byte[] shortcut)
        {
            // The indexer throws KeyNotFoundException for a key that is not in the dictionary, so
            // only keys already loaded can be saved.
            var hidSetting = hidSettings[key];

            // The shortcut bytes are appended only when present, so a null shortcut writes just
            // the fixed fields.
            if (shortcut == null)
                await storage.WriteAsync((short)StorageTable.HID_SETTINGS, key, type, tableNo, tableKey, userAction, flags);
            else
                await storage.WriteAsync((short)StorageTable.HID_SETTINGS, key, type, tableNo, tableKey, userAction, flags, shortcut);
        }

        // MODEL METHODS

        public PmLoginModel FindLogin(short key)
        {
            lock (logins)
                return Logins.FirstOrDefault(x => x.Key == key);
        }

        public PmLoginModel FindLogin(string login)
        {
            lock (logins)
                return Logins.FirstOrDefault(x => x.Login.Equals(login, StringComparison.OrdinalIgnoreCase));
        }

        public PmAccountModel FindAccount(short key)
        {
            lock (accounts)
                return Accounts.FirstOrDefault(x => x.Key == key);
        }

        public PmAccountModel FindAccount(string name)
        {
            lock (accounts)
                return Accounts.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        public PmAccountModel FindAccount(string name, short loginKey)
        {
            lock (accounts)
                return Accounts.FirstOrDefault(x => x.LoginKey == loginKey &&
                    x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// DeleteLoginIfNotUsedAsync relies on this lookup to tell whether any account still uses a
        /// login.
        /// </summary>
        public PmAccountModel FindAccountByLoginKey(short loginKey)
        {
            lock (accounts)
                return Accounts.FirstOrDefault(x => x.LoginKey == loginKey);
        }

        public List<PmAccountModel> FindAccountsByAppInfo(AppInfo appInfo)
        {
            List<PmAccountModel> result = new List<PmAccountModel>();

            // The loop runs over a copy, so the background load can change the list without
            // breaking the enumeration.
            foreach (PmAccountModel account in CopyOfAccounts())
            {
                // Find login
                PmLoginModel login = FindLogin(account.LoginKey);

                // An account matches when either its apps list or its URL list matches; both
                // checks use the same login filter.
                if (!(ContainsKeywords(appInfo, login?.Login, account.Apps)) &&
                    !(ContainsKeywords(appInfo, login?.Login, account.Urls)))
                {
                    continue;
                }

                result.Add(account);
            }

            return result;
        }

        public List<PmAccountModel> FindOtpAccountsByAppInfo(AppInfo appInfo)
        {
            List<PmAccountModel> result = new List<PmAccountModel>();

            // Only accounts with a positive OTP key have a secret on the device, so the rest are
            // excluded before matching.
            foreach (PmAccountModel account in CopyOfAccounts().Where(x => x.OtpKey > 0))
            {
                // Find login
                PmLoginModel login = FindLogin(account.LoginKey);

                if (!(ContainsKeywords(appInfo, login?.Login, account.Apps)) &&
                    !(ContainsKeywords(appInfo, login?.Login, account.Urls)))
                {
                    continue;
                }

                result.Add(account);
            }

            return result;
        }

        public List<PmAccountModel> FindOtpAccountsByLogin(string login)
        {
            List<PmAccountModel> result = new List<PmAccountModel>();

            foreach (PmAccountModel account in CopyOfAccounts())
            {
                // Compares against the login text held in each account, ignoring case; null logins
                // never equal a non-null login here.
                if (string.Equals(account.Login, login, StringComparison.OrdinalIgnoreCase) && account.OtpKey > 0)
                {
                    result.Add(account);
                }
            }

            return result;
        }

        public List<PmAccountModel> FindAllOtpAccounts()
        {
            List<PmAccountModel> result = new List<PmAccountModel>();

            foreach (PmAccountModel account in CopyOfAccounts())
            {
                if (account.OtpKey > 0)
                {
                    result.Add(account);
                }
            }

            return result;
        }

        /// <summary> Taken under the lock, because the background load changes the list while callers read it. </summary>
        List<PmAccountModel> CopyOfAccounts()
        {
            lock (accounts)
                return accounts.ToList();
        }

        public string GetLoginByKey(short key)
        {
            PmLoginModel login = FindLogin(key);
            return login?.Login;
        }

        void AddToNew(PmAccountModel item)
        {
            lock (NewItems)
                NewItems.Add(item);
        }

        void AddToChanged(PmAccountModel item)
        {
            lock (ChangedItems)
                ChangedItems.Add(item);
        }

        void AddToDeleted(short key)
        {
            lock (DeletedItems)
                DeletedItems.Add(key);
        }

        /// <summary>
        /// Drains the queue: each item is returned once and the list is emptied under the same
        /// lock, so items added at the same moment are neither lost nor returned twice.
        /// </summary>
        public PmAccountModel[] GetNewItems()
        {
            PmAccountModel[] result = null;

            lock (NewItems)
            {
                result = NewItems.ToArray();
                NewItems.Clear();
            }

            return result;
        }

        public PmAccountModel[] GetChangedItems()
        {
            PmAccountModel[] result = null;

            lock (ChangedItems)
            {
                result = ChangedItems.ToArray();
                ChangedItems.Clear();
            }

            return result;
        }

        public short[] GetDeletedItems()
        {
            short[] result = null;

            lock (DeletedItems)
            {
                result = DeletedItems.ToArray();
                DeletedItems.Clear();
            }

            return result;
        }

        /// <summary>
        /// When appInfo carries a login, the account's login must equal it ignoring case, or
        /// nothing matches. An empty apps list never matches.
        /// </summary>
        bool ContainsKeywords(AppInfo appInfo, string login, string appsList)
        {
            string[] lines = Utils.SplitAppsToLines(appsList);
            if (!string.IsNullOrEmpty(appInfo.Login))
            {
                if (string.IsNullOrEmpty(login))
                    return false;

                if (!appInfo.Login.Equals(login, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            if (lines == null || lines.Length == 0)
                return false;

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(appInfo.Description))
                {
                    // A line containing '=' matches when it contains the description anywhere,
                    // ignoring case; other lines must equal it exactly. Example: the line
                    // "Title=Sign in" matches the description "sign in".
                    if (line.Contains('='))
                    {
                        if (line.IndexOf(appInfo.Description, StringComparison.OrdinalIgnoreCase) >= 0)
                            return true;
                    }
                    else
                    {
                        if (appInfo.Description.Equals(line, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                }
                // Domain matching is left to AppInfo.MatchesDomain; the process name must equal
                // the whole line, ignoring case.
                if (!string.IsNullOrWhiteSpace(appInfo.Domain))
                    if (appInfo.MatchesDomain(line))
                        return true;
                if (!string.IsNullOrWhiteSpace(appInfo.ProcessName))
                    if (appInfo.ProcessName.Equals(line, StringComparison.OrdinalIgnoreCase))
                        return true;
            }

            return false;
        }

        // DEVICE COMMANDS

        public async Task<string> ReadPasswordFromDeviceAsync(short key)
        {
            // Passwords are stored under the account's own key, because SaveAccountAsync writes
            // PM_PASSWORDS with the same key as PM_ACCOUNTS.
            return await storage.ReadStringAsync((short)StorageTable.PM_PASSWORDS, key);
        }

        public async Task<string> ReadOtpFromDeviceAsync(short accountKey)
        {
            // Only accounts in the loaded list can be read; the OTP value is computed on the
            // device from the stored secret key.
            PmAccountModel account = FindAccount(accountKey);
            if (account == null)
            {
                throw new ValvavanException(ValvavanErrorCode.RecordNotFound);
            }

            GetOtpCommand cmd = new GetOtpCommand(account.OtpKey);

            await cmd.RunAsync(device);

            return cmd.Otp;
        }

        async Task DeleteLoginIfNotUsedAsync(short loginKey)
        {
            // The login record is removed from the device and from the list only when no account
            // in the list still refers to it.
            if (FindAccountByLoginKey(loginKey) == null)
            {
                // Delete login
                await storage.DeleteAsync((short)StorageTable.LOGINS, loginKey);
                lock (logins)
                    Logins.Remove(FindLogin(loginKey));
            }
        }

        async Task DeleteOtpSecretAsync(short otpKey)
        {
            await storage.DeleteAsync((short)StorageTable.OTP_SECRETS, otpKey);
        }

        public async Task DeleteAccountAsync(short key)
        {
            // Only accounts in the loaded list can be deleted; unknown keys throw RecordNotFound
            // before anything on the device is touched.
            PmAccountModel account = FindAccount(key);
            if (account == null)
            {
                throw new ValvavanException(ValvavanErrorCode.RecordNotFound);
            }

            // Linked records go first, each guarded by a positive key, because 0 (and -1 for apps
            // in search mode) means there is nothing stored.
            if (account.OtpKey > 0)
            {
                await DeleteOtpSecretAsync(account.OtpKey);
            }

            if (account.AppsKey > 0)
            {
                await storage.DeleteAsync(this.appsTableNo, account.AppsKey);
            }

            if (account.UrlsKey > 0)
            {
                await storage.DeleteAsync((short)StorageTable.PM_URLS, account.UrlsKey);
            }

            if (account.Key > 0)
            {
                await storage.DeleteAsync((short)StorageTable.PM_ACCOUNTS, account.Key);
                // The password shares the account key, so both records are deleted together.
                await storage.DeleteAsync((short)StorageTable.PM_PASSWORDS, account.Key);
            }

            // If not NFC storage, clear also NFC table
            if ((short)StorageTable.PM_NFCLIST != appsTableNo)
            {
                await ClearPlatformSpecificTable(StorageTable.PM_NFCLIST, key);
            }

            // If not Proximity storage, clear also Proximity table
            if ((short)StorageTable.PM_PROXIMITYLIST != appsTableNo)
            {
                await ClearPlatformSpecificTable(StorageTable.PM_PROXIMITYLIST, key);
            }

            // If not Tap storage, clear also Tap table
            if ((short)StorageTable.PM_TAPLIST != appsTableNo)
            {
                await ClearPlatformSpecificTable(StorageTable.PM_TAPLIST, key);
            }

            // If not Wcf storage, clear also Windows Credential table
            if ((short)StorageTable.WINDOWS_CREDENTIALS != appsTableNo)
            {
                await ClearPlatformSpecificTable(StorageTable.WINDOWS_CREDENTIALS, key);
            }

            // The account leaves the list before the login check, otherwise FindAccountByLoginKey
            // would still find it and the login would never be deleted.
            lock (accounts)
                Accounts.Remove(account);
            // Queued for GetDeletedItems, even though the login cleanup below may still fail.
            AddToDeleted(account.Key);

            if (account.LoginKey > 0)
            {
                await DeleteLoginIfNotUsedAsync(account.LoginKey);
            }
        }

        async Task ClearPlatformSpecificTable(StorageTable table, short key)
        {
            // Repeats one lookup, deleting each record found, until the device reports no data, so
            // every entry that matches the key is removed.
            StorageLookupCommand cmd = new StorageLookupCommand((short)table, 0, key);
            await cmd.RunAsync(device);
            while (!cmd.NoData)
            {
                await storage.DeleteAsync((short)table, cmd.Key);
                await cmd.RunAsync(device);
            }
        }

        async Task<short> SaveLoginAsync(short key, string oldLogin, string newLogin)
        {
            // Returns the login key the account should reference: 0 for an empty login, the old
            // key if the text is unchanged, otherwise an existing or new login record.
            newLogin = newLogin?.Trim();

            short loginKey = key;
            if (string.IsNullOrEmpty(newLogin))
            {
                loginKey = 0;
            }
            else if (oldLogin != newLogin)
            {
                PmLoginModel existing = FindLogin(newLogin);
                if (existing == null)
                {
                    // Save login to device
                    loginKey = await storage.WriteAsync((short)StorageTable.LOGINS, 0, newLogin);

                    // Add to logins list
                    PmLoginModel login = new PmLoginModel(loginKey, newLogin);
                    lock (logins)
                        Logins.Add(login);
                }
                else
                {
                    loginKey = existing.Key;
                }
            }
            return loginKey;
        }

        async Task<short> SaveOtpAsync(short key, string secret)
        {
            // A null or empty secret leaves the key unchanged; a secret is written over the given
            // key, so an account that has one keeps the same key.
            short otpKey = key;
            if (!string.IsNullOrEmpty(secret))
            {
                byte[] otpBytes = null;
                try
                {
                    // Any parse failure of the Base32 text is reported as WrongFieldFormat, and
                    // nothing is written.
                    otpBytes = Base32Encoding.ToBytes(secret);
                }
                catch
                {
                    throw new ValvavanException(ValvavanErrorCode.WrongFieldFormat);
                }

                // Save OTP to device
                otpKey = await storage.WriteAsync((short)StorageTable.OTP_SECRETS, key, (byte)otpBytes.Length, otpBytes);
            }

            return otpKey;
        }

        public async Task<short> SaveAccountAsync(short key, string name, string password, string login, string otpSecret, string apps, string urls)
        {
            var account = FindAccount(key);

            short otpKey = 0;
            // An empty string deletes an existing secret and leaves otpKey at 0; null keeps the
            // old key, because SaveOtpAsync returns it unchanged.
            short oldOtpKey = account?.OtpKey ?? 0;
            if (oldOtpKey > 0 && otpSecret == "")
                await DeleteOtpSecretAsync(oldOtpKey);
            else
                otpKey = await SaveOtpAsync(oldOtpKey, otpSecret);

            short oldLoginKey = account?.LoginKey ?? 0;
            var loginKey = await SaveLoginAsync(oldLoginKey, account?.Login, login);
            // Existing apps and URL record keys are passed in, so the update path can overwrite or
            // delete those same records.
            var result = await SaveAccountAsync(key, name, password, loginKey, login, otpKey, account?.AppsKey ?? 0, apps, account?.UrlsKey ?? 0, urls);

            // The old login is checked only after the account now points to its new login key, so
            // it is removed only if no other account still uses it.
            if (oldLoginKey > 0)
                await DeleteLoginIfNotUsedAsync(oldLoginKey);

            return result;
        }


        /// <summary>
        /// Save an account to the device to the PM_ACCOUNTS table
        /// </summary>
        async Task<short> SaveAccountAsync(short key, string name, string password, short loginKey, string login, short otpKey, short appsKey, string apps, short urlsKey, string urls)
        {
            // Updates the account given by a positive key, or creates a new one when the key is 0
            // or negative, and returns the account's key.
            if (String.IsNullOrEmpty(name))
                throw new ValvavanException(ValvavanErrorCode.MissingMandatoryField);

            name = name.Trim();
            apps = apps?.Trim();
            // URLs are normalized before being compared with existing.Urls, which was loaded in
            // normalized form, so an unchanged list causes no write.
            urls = Utils.NormalizeUrlList(urls);
            // Check for Update case
            if (key > 0)
            {
                PmAccountModel existing = FindAccount(key);
                if (existing == null)
                {
                    throw new ValvavanException(ValvavanErrorCode.RecordNotFound);
                }

                // The duplicate check runs only when the name changes, and it compares name and
                // login key, ignoring case.
                if (name != existing.Name)
                {
                    // Check if exists name
                    PmAccountModel dupaccount = FindAccount(name, loginKey);
                    if (dupaccount != null && dupaccount != existing)
                    {
                        throw new ValvavanException(ValvavanErrorCode.DuplicateName, name);
                    }
                }

                // Save to PM_ACCOUNTS table if (name or loginKey or otpKey) changed
                if (name != existing.Name || loginKey != existing.LoginKey || otpKey != existing.OtpKey)
                    await storage.WriteAsync((short)StorageTable.PM_ACCOUNTS, key, loginKey, otpKey, name);

                // Save to PM_PASSWORDS
                if (!String.IsNullOrEmpty(password))
                    await storage.WriteAsync((short)StorageTable.PM_PASSWORDS, key, password);

                // Save to (NFCLIST, PROXIMITYLIST, or TAPLIST) if changed
                if (apps != existing.Apps)
                {
                    // Whitespace-only apps count as empty: the old apps record is deleted and its
                    // key reset to 0.
                    if (!String.IsNullOrWhiteSpace(apps))
                        appsKey = await storage.WriteAsync(appsTableNo, appsKey, key, apps);
                    else if (appsKey > 0)
                    {
                        await storage.DeleteAsync(appsTableNo, appsKey);
                        appsKey = 0;
                    }
                }

                // Save to PM_URLS if changed
                if (urls != existing.Urls)
                {
                    // Empty URLs delete the existing URL record; otherwise the record is
                    // rewritten, or created when the key is 0.
                    if (!String.IsNullOrEmpty(urls))
                        urlsKey = await storage.WriteAsync((short)StorageTable.PM_URLS, urlsKey, key, urls);
                    else if (urlsKey > 0)
                    {
                        await storage.DeleteAsync((short)StorageTable.PM_URLS, urlsKey);
                        urlsKey = 0;
                    }
                }

                // The in-memory model is updated only after every device write has succeeded; a
                // failure part way leaves the old values in it.
                existing.Name = name;
                existing.LoginKey = loginKey;
                existing.Login = login;
                existing.OtpKey = otpKey;
                existing.Apps = apps;
                existing.AppsKey = appsKey;
                existing.Urls = urls;
                existing.UrlsKey = urlsKey;

                // Raise changed event
                AddToChanged(existing);

                return key;
            }
            else // Add new account
            {
                if (FindAccount(name, loginKey) != null)
                {
                    throw new ValvavanException(ValvavanErrorCode.DuplicateName, name);
                }

                // A new account must have a password, because its PM_PASSWORDS record is created
                // under the new key right away.
                if (String.IsNullOrEmpty(password))
                    throw new ValvavanException(ValvavanErrorCode.EmptyPassword);

                // Save to PM_ACCOUNTS
                short newKey = await storage.WriteAsync((short)StorageTable.PM_ACCOUNTS, 0, loginKey, otpKey, name);

                // Save password to the device
                await storage.WriteAsync((short)StorageTable.PM_PASSWORDS, newKey, password);

                // Save to (NFCLIST, PROXIMITYLIST, or TAPLIST)
                if (!String.IsNullOrEmpty(apps))
                    appsKey = await storage.WriteAsync(appsTableNo, 0, newKey, apps);

                // Save to PM_URLS
                if (!String.IsNullOrEmpty(urls))
                    urlsKey = await storage.WriteAsync((short)StorageTable.PM_URLS, 0, newKey, urls);

                // The constructor takes the apps key before the apps text and the URL key before
                // the URL text, as in the load methods.
                var model = new PmAccountModel(device.Id, newKey, name, loginKey, login, appsKey, apps, urlsKey, urls, otpKey);

                // Add to accounts list
                lock (accounts)
                    Accounts.Add(model);

                AddToNew(model);

                return newKey;
            }
        }

        public bool IsHasBackupPassword()
        {
            return FindAccount("##backup_password") != null;
        }

        public async Task<string> GetBackupPasswordFromDeviceAsync()
        {
            // Find special account by name '##backup_password"
            var account = FindAccount("##backup_password");
            if (account != null)
                return await ReadPasswordFromDeviceAsync(account.Key);
            else
                return null;
        }

        public async Task SaveBackupPasswordToDeviceAsync(string password)
        {
            // Creates the special backup account, or updates it if it exists; login, OTP, apps and
            // URLs are all null, so only the name and password are stored.
            await SaveAccountAsync(FindAccount("##backup_password")?.Key ?? 0, "##backup_password", password, null, null, null, null);
        }

        public async Task<string> GetAccountPasswordFromDeviceAsync()
        {
            // Find special account by name '##account_password"
            var account = FindAccount("##account_password");
            if (account != null)
                return await ReadPasswordFromDeviceAsync(account.Key);
            else
                return null;
        }

        public async Task SaveAccountPasswordToDeviceAsync(string password)
        {
            // A null OTP secret keeps any existing OTP key, and a null login resolves to login key
            // 0.
            await SaveAccountAsync(FindAccount("##account_password")?.Key ?? 0, "##account_password", password, null, null, null, null);
        }

        /// <summary>
        /// Runs after a full load so the lookup sees the whole account list. An existing entry is
        /// never overwritten here.
        /// </summary>
        async Task UpdateAccountPasswordOnDevice()
        {
            if (FindAccount("##account_password") == null)
            {
                // First time: create account on the device
                if (!string.IsNullOrEmpty(device.GetAccountPassword()))
                    await SaveAccountPasswordToDeviceAsync(device.GetAccountPassword());
                else
                    device.IsInitialized = false;
            }
        }
    }
}
