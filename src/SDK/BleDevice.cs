/*
 * Wraps an IBleConnection and keeps a view of the key in step with it. The constructor subscribes
 * to the connection's state changes and key events. Each move to Connected starts an unawaited
 * property read whose results are copied into this object; any other state clears the loaded flag,
 * so IsReady drops. RSSI events set RSSI and Proximity and raise RssiChanged. Storage users share
 * one semaphore through Lock and Unlock, which must be paired with the same lockTaken value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Valvavan.Infrastructure;

namespace Valvavan.SDK
{
    /// <summary>
    /// A key as the SDK sees it, on top of its connection: the properties the key reports after
    /// each connect, its signal from the RSSI events, and a lock that keeps storage users from
    /// interleaving their commands.
    /// </summary>
    public class BleDevice : Logger, INotifyPropertyChanged
    {
        /// <summary>
        /// Initial and maximum count 1, so at most one storage user holds it; releasing it more
        /// often than it was taken throws SemaphoreFullException.
        /// </summary>
        readonly SemaphoreSlim storageLock = new SemaphoreSlim(1, 1);
        string accountPassword;
        bool isInitialized;
        bool isPropertiesLoaded;
        LoadState state;

        public IBleConnection Connection { get; }

        public string Id
        {
            get { return Connection.DeviceId; }
        }

        public string Name { get; set; }
        public byte DeviceType { get; set; }
        /// <summary>
        /// These start at 0.0.0 instead of null, so reading them before the first successful
        /// property read gives a zero version.
        /// </summary>
        public Version FirmwareVersion { get; set; } = new Version(0, 0, 0);
        public Version SoftdeviceVersion { get; set; } = new Version(0, 0, 0);
        public Version BootloaderVersion { get; set; } = new Version(0, 0, 0);
        public string SerialNo { get; set; }
        public string MAC { get; set; }
        public DateTime LastSeen { get; set; }
        public string UserLogin { get; set; }

        /// <summary>
        /// Set only by a successful property read, and not cleared on disconnect, so they keep the
        /// last values the key reported.
        /// </summary>
        public byte BatteryPercent { get; private set; }
        public bool IsLowBattery { get; private set; }
        public sbyte Temperature { get; private set; }
        public string ChipHardwareId { get; private set; }
        public string ChipId { get; private set; }
        public bool IsSupportsDynamicStorage { get; private set; }

        /// <summary>
        /// Updated only from Rssi events, never by the property read.
        /// </summary>
        public sbyte RSSI { get; private set; }
        public double Proximity { get; private set; }

        public bool IsError { get; private set; }
        public ValvavanErrorCode ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary> A key turned off by its owner does not lock the workstation when it leaves. </summary>
        public bool IsSwitchedOffByUser { get; private set; }

        public bool IsBoot
        {
            get { return Connection.IsBoot; }
        }

        public bool IsConnected
        {
            get { return Connection.State == ConnectionState.Connected; }
        }

        /// <summary> Connected, with the properties of this connection read. </summary>
        public bool IsReady
        {
            get { return IsConnected && IsPropertiesLoaded; }
        }

        public bool IsPropertiesLoaded
        {
            get { return isPropertiesLoaded; }
            // Goes through SetField, so PropertyChanged fires only when the flag actually flips.
            private set { SetField(ref isPropertiesLoaded, value); }
        }

        /// <summary> Linked to a user login and its account password. </summary>
        public bool IsInitialized
        {
            get { return isInitialized; }
            set { SetField(ref isInitialized, value); }
        }

        public LoadState State
        {
            get { return state; }
            set { SetField(ref state, value); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler StorageChanged;
        public event EventHandler<RssiChangedEventErgs> RssiChanged;

        public BleDevice(IBleConnection connection, ILog log)
            : base($"BleDevice ({connection.DeviceName})", log)
        {
            Connection = connection;
            Name = connection.DeviceName;

            connection.ConnectionStateChanged += Connection_ConnectionStateChanged;
            connection.DeviceEventReceived += Connection_DeviceEventReceived;

            // A connection that is already up gives no Connected change, so the read starts here.
            // The call is not awaited.
            if (IsConnected)
                LoadPropertiesAsync();
        }

        void Connection_ConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            // Raised on every state change, even Disconnected to Invalid, because IsConnected is
            // computed from Connection.State.
            OnPropertyChanged(nameof(IsConnected));

            if (e.NewState == ConnectionState.Connected)
            {
                // Each reconnect reads the properties again. The async void call returns at its
                // first await, so this handler does not wait for the key.
                LoadPropertiesAsync();
            }
            else if (IsPropertiesLoaded)
            {
                // IsReady has no setter, so its change is raised by hand once the flag is cleared
                // on Disconnected or Invalid.
                IsPropertiesLoaded = false;
                OnPropertyChanged(nameof(IsReady));
            }
        }

        void Connection_DeviceEventReceived(object sender, DeviceEventReceivedEventArgs e)
        {
            if (e.Code == BleEventCode.Rssi)
            {
                // Param1 is the RSSI as a signed byte. For example, 0xC4 casts to -60, and
                // RssiToProximity turns that into 40 * 100 / 60 = 66.67, which rounds to 67.
                RSSI = (sbyte)e.Param1;
                Proximity = BleUtils.RssiToProximity(RSSI);
                RssiChanged?.Invoke(this, new RssiChangedEventErgs());
            }
        }

        /// <summary>
        /// Reads the key's properties; a bootloader has none to tell. Success makes the device
        /// ready, a failure is kept in IsError, ErrorCode and ErrorMessage.
        /// </summary>
        async void LoadPropertiesAsync()
        {
            // A bootloader connection never sets IsPropertiesLoaded, so IsReady stays false for
            // it.
            if (IsBoot)
                return;

            try
            {
                var cmd = new GetPropertiesCommand();
                // A failed read throws here, so none of the values below are copied from it.
                await cmd.RunAsync(this);

                DeviceType = cmd.DeviceType;
                FirmwareVersion = cmd.FirmwareVersion;
                SoftdeviceVersion = cmd.SoftdeviceVersion;
                BootloaderVersion = cmd.BootloaderVersion;
                BatteryPercent = cmd.BatteryPercent;
                IsLowBattery = cmd.IsLowBattery;
                Temperature = cmd.Temperature;
                IsSupportsDynamicStorage = cmd.IsSupportsDynamicStorage;
                MAC = cmd.MAC;
                ChipId = cmd.ChipId;
                ChipHardwareId = cmd.ChipHardwareId;
                SerialNo = cmd.SerialNo;
                LastSeen = DateTime.Now;
                // A successful read clears any earlier switch-off mark and any stored error.
                IsSwitchedOffByUser = false;
                IsError = false;
                ErrorCode = ValvavanErrorCode.Ok;
                ErrorMessage = null;

                // The copied values above raise no PropertyChanged of their own; only these flags
                // do. The flags are set last, so handlers see the new values.
                IsPropertiesLoaded = true;
                OnPropertyChanged(nameof(IsReady));
            }
            catch (Exception ex)
            {
                WriteLine(ex);
                IsError = true;
                // Any exception that is not a ValvavanException is kept as UnknownError.
                // IsPropertiesLoaded is left as it was, so the device stays not ready until the
                // next Connected.
                ErrorCode = (ex as ValvavanException)?.ErrorCode ?? ValvavanErrorCode.UnknownError;
                ErrorMessage = ex.Message;
                OnPropertyChanged(nameof(IsError));
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for the storage lock; lockTaken tells whether it was got. Not
        /// bound to a thread, so it may be released after an await.
        /// </summary>
        public void Lock(ref bool lockTaken, int timeoutMs)
        {
            // Wait returns false once timeoutMs has passed; -1 waits without limit and 0 only
            // tries once.
            lockTaken = storageLock.Wait(timeoutMs);
            if (!lockTaken)
                WriteLine($"storage lock not taken within {timeoutMs} ms", LogErrorSeverity.Warning);
        }

        public void Unlock(bool lockTaken)
        {
            // Takes the lockTaken value that Lock set, so a wait that timed out releases nothing.
            if (lockTaken)
                storageLock.Release();
        }

        public void OnStorageChanged()
        {
            // Nothing in this class raises StorageChanged by itself; callers that change the key's
            // storage report it through this method.
            StorageChanged?.Invoke(this, EventArgs.Empty);
        }

        public string GetAccountPassword()
        {
            // Kept only in this field; null until SetAccountPassword sets it.
            return accountPassword;
        }

        internal void SetAccountPassword(string password)
        {
            accountPassword = password;
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the State setter raises
        /// PropertyChanged for "State".
        /// </summary>
        void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Object.Equals compares the bool and enum fields by value, so setting the same value
            // again raises nothing.
            if (Equals(field, value))
                return;

            field = value;
            OnPropertyChanged(propertyName);
        }

        void OnPropertyChanged(string propertyName)
        {
            // Handlers run synchronously on the thread that made the change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
