/*
 * Turns a BLE device's signal strength and connection events into workstation lock and logon
 * actions. Each RSSI reading is converted to a proximity value. Reaching UnlockProximity moves an
 * internal state to Unlocked and logs on with a password read from the device. Falling to
 * LockProximity while Unlocked starts an RSSI boost window, and the workstation locks only if the
 * strongest reading in that window is still too weak. A disconnect locks after a grace delay
 * measured from the last reading, and the owning manager can disable every monitor through
 * TemporaryDisabled.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Threading;
using Valvavan.Infrastructure;
using Valvavan.SDK;

#pragma warning disable CS1591

namespace Valvavan.SDK
{
    public sealed class DeviceProximityMonitor : Logger, IDeviceProximityMonitor
    {
        public BleDevice Device { get; private set; }
        /// <summary>
        /// This is the effective flag: it is false whenever the manager is temporarily disabled,
        /// while the isEnabled field keeps the user's own choice.
        /// </summary>
        public bool IsEnabled { get { return isEnabled && !manager.TemporaryDisabled; } private set { isEnabled = value; } }
        public bool IsManualUnlock { get; private set; }
        public int UnlockProximity { get; private set; }
        public bool IsPinEnabled { get; private set; }
        public string Salt { get; private set; }
        public string Token { get; private set; }
        public int LockProximity { get; private set; }
        public string UnlockLogin { get; private set; }
        public short UnlockPasswordKey { get; private set; }
        public DateTime LastProximityTime { get; private set; } = DateTime.MinValue;
        public bool IsLogonAllowed
        {
            // True only while the last reading at or above UnlockProximity is younger than the
            // validity period. The initial DateTime.MinValue makes the difference huge, so this is
            // false until such a reading arrives; Lock and ResetState return it to that value.
            get { return (DateTime.Now - lastUnlockRssiTime <= Constants.LastUnlockProximityValidityPeriod); }
        }

        public bool IsDeviceConnected
        {
            get
            {
                return Device.IsConnected;
            }
        }
        public double LastProximity { get; private set; }

        readonly IProximityMonitorsManager manager;
        readonly IWorkstationLockerUnlocker lockerUnlocker;

        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so only one boost window runs at a time.
        /// </summary>
        int rssiBoost = 0;
        readonly object stateChangeLocker = new object();
        /// <summary>
        /// Strongest raw RSSI since the current boost window began; int.MinValue means none has
        /// been seen yet.
        /// </summary>
        int maxRssi = int.MinValue;

        /// <summary>
        /// Starts Locked, so the first reading at UnlockProximity counts as a transition and
        /// triggers a logon.
        /// </summary>
        LockerProximityState lockerState = LockerProximityState.Locked;
        DateTime lastUnlockRssiTime = DateTime.MinValue;

        bool isEnabled;

        public DeviceProximityMonitor(BleDevice device, IProximityMonitorsManager manager,
            IWorkstationLockerUnlocker lockerUnlocker, ILog log)
            : base($"Locker_{device.Name}", log)
        {
            if (device == null || manager == null || lockerUnlocker == null || log == null)
                throw new ArgumentNullException();

            this.manager = manager;
            this.lockerUnlocker = lockerUnlocker;
            Device = device;
            // Shutdown removes these handlers; until it does, the device keeps calling into this
            // monitor.
            device.PropertyChanged += Device_PropertyChanged;
            device.RssiChanged += Device_RssiChanged;
        }

        public void Shutdown()
        {
            try
            {
                // Clears only the stored flag; SetSettings can turn the monitor on again.
                IsEnabled = false;
                Device.PropertyChanged -= Device_PropertyChanged;
                Device.RssiChanged -= Device_RssiChanged;
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        public ProximityMonitorSettings GetSettings()
        {
            // Reads the isEnabled field rather than IsEnabled, so a temporary manager-wide disable
            // is never written to storage.
            return new ProximityMonitorSettings
            {
                IsEnabled = isEnabled,               
                IsManualUnlock = IsManualUnlock,
                LockProximity = LockProximity,
                UnlockLogin = UnlockLogin,
                UnlockPasswordKey = UnlockPasswordKey,
                UnlockProximity = UnlockProximity,
                IsPinEnabled = IsPinEnabled,
                Salt = Salt,
                Token = Token
            };
        }

        public void SetSettings(ProximityMonitorSettings settings)
        {
            IsEnabled = settings.IsEnabled;
            IsManualUnlock = settings.IsManualUnlock;
            LockProximity = settings.LockProximity;
            UnlockLogin = settings.UnlockLogin;
            UnlockPasswordKey = settings.UnlockPasswordKey;
            UnlockProximity = settings.UnlockProximity;
            IsPinEnabled = settings.IsPinEnabled;
            Salt = settings.Salt;
            Token = settings.Token;
        }

        /// <summary>
        /// Bypasses the state machine: lockerState does not change, but the same checks and
        /// exceptions as a proximity-driven lock apply.
        /// </summary>
        public async Task LockWorkstation()
        {
            await Lock();
        }

        /// <summary>
        /// Also leaves lockerState unchanged, and throws the same refusal exceptions as a
        /// proximity-driven logon.
        /// </summary>
        public async Task TryUnlockWorkstation()
        {
            await Unlock();
        }

        public void ResetState()
        {
            // Forgetting the last strong reading and returning to Locked means the next reading at
            // UnlockProximity starts a fresh logon.
            lastUnlockRssiTime = DateTime.MinValue;
            lockerState = LockerProximityState.Locked;
        }

        /// <summary>
        /// This is an async void handler, so anything thrown here, including logon refusals raised
        /// by Unlock, must be caught and logged or it would escape to the event source.
        /// </summary>
        private async void Device_RssiChanged(object sender, RssiChangedEventErgs e)
        {
            try
            {
                if (IsEnabled && Device.IsConnected && Device.IsInitialized)
                {
                    var rssi = Device.RSSI;
                    await OnRssiChandged(rssi);
                }
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        private async void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (IsEnabled && Device.IsInitialized && e.PropertyName == nameof(Device.IsConnected) && !Device.IsConnected)
                {
                    // Delay before workstation lock
                    // Sometimes watch device advertising is off when workstation is locked.
                    TimeSpan timeSinceProximity = DateTime.Now - LastProximityTime;
                    // The delay is measured from the last reading, not from the disconnect. With a
                    // 10 s delay and a reading 3 s ago it waits 7 s; with a reading 12 s ago it
                    // locks at once.
                    if (timeSinceProximity < Constants.DelayBeforeWorkstationLockAfterDisconnect)
                        await Task.Delay(Constants.DelayBeforeWorkstationLockAfterDisconnect - timeSinceProximity);

                    // Rechecks after the wait, so a reconnect within the grace period cancels the
                    // lock.
                    if (!Device.IsConnected)
                        await ChangeLockerStateAsync(LockerProximityState.Locked);
                }
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
            }
        }

        private async Task ChangeLockerStateAsync(LockerProximityState newState)
        {
            // The compare-and-set runs under the lock so two concurrent callers cannot both act on
            // one transition. Lock and Unlock run afterwards because await is not allowed inside a
            // lock block.
            lock (stateChangeLocker)
            {
                if (lockerState == newState)
                    return;

                lockerState = newState;
            }

            // With IsManualUnlock set, an Unlocked transition records the new state but skips the
            // logon.
            if (lockerState == LockerProximityState.Locked)
            {
                await Lock();
            }                
            else if (lockerState == LockerProximityState.Unlocked && !IsManualUnlock)
            {
                await Unlock();
            }
        }

        private async Task Lock()
        {
            // Skipped while disabled or while the device is switched off by the user.
            if (IsEnabled && !Device.IsSwitchedOffByUser)
            {
                // Clearing the last strong reading makes IsLogonAllowed false until a new reading
                // reaches UnlockProximity.
                lastUnlockRssiTime = DateTime.MinValue;
                await lockerUnlocker.LockAsync(Device.UserLogin);
            }
        }

        private async Task Unlock()
        {
            // The exception says why logon is refused, checked in this order: proximity disabled,
            // device connected but not recently close enough, or device absent.
            if (!IsLogonAllowed)
            {
                if (!IsEnabled)
                    throw new ValvavanException(ValvavanErrorCode.ProximityIsNotEnabled, Device.Name);

                if (Device.IsConnected)
                    throw new ValvavanException(ValvavanErrorCode.ValvavanKeyLogonDisabled, Device.Name);

                throw new ValvavanException(ValvavanErrorCode.ValvavanKeyNotInProximity, Device.Name);
            }

            if (string.IsNullOrEmpty(UnlockLogin))
                throw new ValvavanException(ValvavanErrorCode.LoginIsNotDefined);

            // The password is read from storage on the device itself. A key of zero or below
            // yields null, which is reported as a password that is not saved.
            string password = await GetPasswordFromDeviceAsync();
            if (string.IsNullOrEmpty(password))
                throw new ValvavanException(ValvavanErrorCode.PasswordIsNotSaved, Device.Name);

            await lockerUnlocker.LogonAsync(UnlockLogin, password, Device.Id);
            return;
        }

        private async Task<string> GetPasswordFromDeviceAsync()
        {
            //We check our connectivity inside BleDbStorage
            var dbStorage = new BleDbStorage(Device);
            if (UnlockPasswordKey > 0)
                return await dbStorage.ReadStringAsync((short)StorageTable.PM_PASSWORDS, UnlockPasswordKey);

            return null;
        }

        private async Task OnRssiChandged(int rssi)
        {
            // Recorded for every reading, including 0, so the disconnect delay and the
            // nearest-monitor search see the latest value.
            double proximity = BleUtils.RssiToProximity(rssi);

            LastProximity = proximity;
            LastProximityTime = DateTime.Now;

            if (rssi != 0) // rssi == 0 for MacOs when connected to unpaired device
            {
                // Only nonzero readings refresh the logon window and the peak that is checked
                // after a boost window.
                if (proximity >= UnlockProximity)
                {
                    lastUnlockRssiTime = DateTime.Now;
                }
                if (rssi > maxRssi)
                    maxRssi = rssi;
            }

            // The state decision uses every reading, including rssi 0. Values between
            // LockProximity and UnlockProximity change nothing.
            if (proximity >= UnlockProximity)
            {
                await ChangeLockerStateAsync(LockerProximityState.Unlocked);
            }
            else if (proximity <= LockProximity)
            {
                // A window starts only for an Unlocked monitor with no boost already running.
                // Readings that arrive during the window skip this branch, but they still raise
                // maxRssi through the lines above.
                if (lockerState == LockerProximityState.Unlocked && Interlocked.CompareExchange(ref rssiBoost, 1, 0) == 0)
                {
                    await ClarifyProximity();

                    // Locks only if the best reading in the window is still at or below
                    // LockProximity; one stronger reading during the window keeps the workstation
                    // unlocked.
                    if (BleUtils.RssiToProximity(maxRssi) <= LockProximity)
                    {
                        await ChangeLockerStateAsync(LockerProximityState.Locked);
                    }
                }
            }
        }

        private async Task ClarifyProximity()
        {
            try
            {
                // Resetting the peak first makes the check after the window depend only on
                // readings taken during it.
                maxRssi = int.MinValue;
                DateTime timeStart = DateTime.Now;

                await new BoostRssiEventsCommand(20).RunAsync(Device);

                TimeSpan dt = DateTime.Now - timeStart;
                // The whole window lasts DelayBeforeWorkstationLock. If that were 5 s and the
                // boost command took 2 s, it waits 3 s more; if the command took longer, there is
                // no wait.
                TimeSpan timeLeft = Constants.DelayBeforeWorkstationLock - dt;
                if (timeLeft.TotalMilliseconds > 0)
                    await Task.Delay(timeLeft);
            }
            catch (Exception ex)
            {
                WriteLine(ex, LogErrorSeverity.Error);
                // If boosting fails, no peak is known: the later check finds proximity 0, at or
                // below LockProximity, unless a stronger reading still arrives.
                maxRssi = int.MinValue;
            }
            finally
            {
                // Released in finally so a failed boost does not block later windows.
                Interlocked.Exchange(ref rssiBoost, 0);
            }
        }

        enum LockerProximityState
        {
            Locked = 0,
            Unlocked = 1
        }
    }
}
