/*
 * Runs the macOS daemon through the DaemonHost harness, which plays a key whose signal strength,
 * button presses and adapter state the test sets and saves. The checks go through the UI's
 * requests and events and the daemon's output. They show that proximity settings are stored on the
 * key and survive a restart, and that readings and button presses reach the UI. They also show
 * that a weak signal locks the screen and a strong one unlocks it. One test instead builds a
 * DeviceProximityMonitor directly on fakes to check the order in which an unlock is refused. The
 * helpers at the end bring a key to a known state: initialized, monitored and enabled with
 * thresholds 60 and 30 and a saved password.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Foundation;
using Valvavan.Infrastructure;
using Valvavan.Mac;
using Valvavan.SDK;
using Valvavan.Tests.Harness;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary> Locking and unlocking the computer by the key's proximity, and the key's button. </summary>
    [Collection("Daemon")]
    public class ProximityTests
    {
        /// <summary>
        /// The screen password saved on the key and later expected back from it.
        /// </summary>
        const string ScreenPassword = "mac-password";
        /// <summary>
        /// Milliseconds allowed for things that must happen; checks that something does not happen
        /// use shorter windows.
        /// </summary>
        const int Wait = 30000;

        [Fact]
        public void UpdateDeviceSavesTheUnlockPasswordOnTheKeyAndKeepsTheSettings()
        {
            using (var host = new DaemonHost())
            {
                var id = host.InitializeKey();
                // An empty login is rejected, and so is a null password while the key has no
                // password saved yet.
                Update(host, id, false, "", ScreenPassword).AssertError(ValvavanErrorCode.SettingsLoginEmpty);
                Update(host, id, false, "me", null).AssertError(ValvavanErrorCode.SettingsPasswordEmpty);
                // A random id names no key, so the command cannot be sent to one.
                Update(host, new NSUuid(Guid.NewGuid()), false, "me", ScreenPassword).AssertError(ValvavanErrorCode.ErrorSendingCliCommand);

                // Manual unlock is on this time, so the reply's IsManualUnlock is true.
                var reply = Update(host, id, true, "me", ScreenPassword);
                reply.AssertOk();
                Assert.Equal(("me", 60, 30, true, true), (reply.Str("UnlockLogin"), reply.Int("UnlockProximity"), reply.Int("LockProximity"),
                    reply.Bool("IsEnabled"), reply.Bool("IsManualUnlock")));

                // Saving the password creates a password-manager account named after the machine
                // and the login. Its Key is what the device then reports as UnlockPasswordKey.
                var account = host.Ui.Request(ServerRequest.GetPmAccounts, ("Id", id)).List("pmAccounts").Single(x => x.Str("Name") == $"{Environment.MachineName} - me");
                int key = DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id).Int("UnlockPasswordKey");
                Assert.Equal(account.Int("Key"), key);
                // Reading that entry from the key returns the screen password, so it was written
                // to the key itself.
                Assert.Equal(ScreenPassword, host.Ui.Request(ServerRequest.ReadPasswordFromDevice, ("Id", id), ("Key", key)).Str("Password"));

                // The settings reach the restarted daemon through this file under the host folder.
                Assert.True(File.Exists(Path.Combine(host.Folder, ".config/Valvavan Safe/Settings/settings.json")));
                host.Restart();
                // The device list is polled every 200 ms for up to 30 seconds, until the key
                // reappears with the lock setting on.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                NSDictionary device;
                while ((device = DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id)) == null || !device.Bool("UseToLockUnlockPC"))
                {
                    Assert.True(DateTime.UtcNow < deadline, "the key's settings are not back after the restart");
                    Thread.Sleep(200);
                }
                Assert.Equal((true, true, 30, 60, "me", key), (device.Bool("UseToLockUnlockPC"), device.Bool("IsManualUnlock"),
                    device.Int("LockProximity"), device.Int("UnlockProximity"), device.Str("UnlockLogin"), device.Int("UnlockPasswordKey")));

                // Without a password the saved key stays.
                Update(host, id, false, "me", null).AssertOk();
                Assert.Equal(key, DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id).Int("UnlockPasswordKey"));
            }
        }

        [Fact]
        public void ProximityMonitoringReportsTheKeysProximityUntilStopped()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                // The mark is taken before monitoring starts, so the first update after the start
                // is counted.
                int mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.StartProximityMonitoring).AssertOk();
                // With the harness's starting signal, the key shows proximity 83.
                host.Ui.WaitEvent(ServerEvent.ProximityUpdated, x => Proximity(x, id) == 83, mark, Wait);

                SetRssi(host, -70);
                // RSSI -70 shows as proximity 50, between the lock threshold 30 and the unlock
                // threshold 60.
                host.Ui.WaitEvent(ServerEvent.ProximityUpdated, x => Proximity(x, id) == 50, mark, Wait);

                host.Ui.Request(ServerRequest.StopProximityMonitoring).AssertOk();
                // A second of grace lets any reading already under way arrive before the new mark
                // is taken.
                Thread.Sleep(1000);
                // A fresh mark followed by four seconds with no update shows that the stop took
                // effect.
                Assert.False(host.Ui.HasEvent(ServerEvent.ProximityUpdated, null, host.Ui.Mark, 4000));
            }
        }

        [Fact]
        public void WeakSignalLocksTheScreenAndStrongSignalUnlocksItWithThePasswordFromTheKey()
        {
            using (var host = new DaemonHost())
            {
                Enable(host, false);
                int mark = host.OutputMark;
                // A signal of -95 reads as proximity 8, below LockProximity 30.
                SetRssi(host, -95);
                Assert.True(host.WaitForOutput("screen locked", mark, Wait));

                mark = host.OutputMark;
                // A signal of -50 puts the key past UnlockProximity 60, so the password is fetched
                // from the key.
                SetRssi(host, -50);
                Assert.True(host.WaitForOutput("screen unlocked", mark, Wait));
                // No wrong-password message appears, so the password from the key matched.
                Assert.DoesNotContain("wrong password", host.Output);
            }
        }

        /// <summary> A weak reading asks the key for quick readings; one strong among them keeps the screen unlocked. </summary>
        [Fact]
        public void BriefDipBoostsTheReadingsAndDoesNotLock()
        {
            using (var host = new DaemonHost())
            {
                var id = Enable(host, false);
                int outputMark = host.OutputMark;
                int mark = host.Ui.Mark;
                SetRssi(host, -95);
                host.Ui.WaitEvent(ServerEvent.ProximityUpdated, x => Proximity(x, id) == 8, mark, Wait);
                // The mark is reset once the weak reading shows, so only readings after the signal
                // recovers are counted.
                mark = host.Ui.Mark;
                SetRssi(host, -50);

                Thread.Sleep(1500);
                // Five or more updates within 1.5 seconds show the readings were sped up.
                Assert.True(host.Ui.Events(ServerEvent.ProximityUpdated, mark).Count >= 5, "no boosted readings");
                // outputMark was taken before the dip, so any lock caused by it would be seen.
                Assert.False(host.WaitForOutput("screen locked", outputMark, 8000));
            }
        }

        [Fact]
        public void ManualUnlockWaitsForUnlockMac()
        {
            using (var host = new DaemonHost())
            {
                var id = Enable(host, true);
                int mark = host.OutputMark;
                SetRssi(host, -95);
                Assert.True(host.WaitForOutput("screen locked", mark, Wait));

                mark = host.OutputMark;
                SetRssi(host, -50);
                // With manual unlock on, a strong signal alone does not unlock the screen within 8
                // seconds.
                Assert.False(host.WaitForOutput("screen unlocked", mark, 8000));

                // The mark from before the strong signal is kept, so the unlock is looked for in
                // all output after it.
                host.Ui.Request(ServerRequest.UnlockMac, ("Id", id)).AssertOk();
                Assert.True(host.WaitForOutput("screen unlocked", mark, Wait));
            }
        }

        [Fact]
        public void LockMacAndUnlockMacLockAndUnlockTheScreen()
        {
            using (var host = new DaemonHost())
            {
                var id = Enable(host, false);
                // An id of no known key is refused with DeviceIsNotFound.
                host.Ui.Request(ServerRequest.LockMac, ("Id", new NSUuid(Guid.NewGuid()))).AssertError(ValvavanErrorCode.DeviceIsNotFound);

                int mark = host.OutputMark;
                host.Ui.Request(ServerRequest.LockMac, ("Id", id)).AssertOk();
                Assert.True(host.WaitForOutput("screen locked", mark, Wait));

                // The lock wants the key seen near again before an unlock.
                WaitReadings(host);
                mark = host.OutputMark;
                host.Ui.Request(ServerRequest.UnlockMac, ("Id", id)).AssertOk();
                Assert.True(host.WaitForOutput("screen unlocked", mark, Wait));
            }
        }

        [Fact]
        public void ButtonPressReachesTheUi()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                int mark = host.Ui.Mark;
                // The harness reports one more press once the world is saved; the event carries
                // the key's id and code 1.
                host.Key.ButtonPresses++;
                host.SaveWorld();

                var press = host.Ui.WaitEvent(ServerEvent.DeviceButtonPress, null, mark, Wait);
                Assert.Equal((id.AsString(), 1), (press.Str("Id"), press.Int("Code")));
            }
        }

        /// <summary> The reset monitor counts as locked already, so the key's lost link does not lock the screen. </summary>
        [Fact]
        public void AdapterPoweredOffResetsTheMonitors()
        {
            using (var host = new DaemonHost())
            {
                Enable(host, false);
                int mark = host.OutputMark;
                int uiMark = host.Ui.Mark;
                host.World.Adapter = "PoweredOff";
                host.SaveWorld();
                host.Ui.WaitEvent(ServerEvent.AdapterStateChanged, null, uiMark, Wait);

                // The 12 second window shows that no lock follows the power-off.
                Assert.False(host.WaitForOutput("screen locked", mark, 12000));
            }
        }

        [Fact]
        public async Task UnlockTellsWhyItIsRefused()
        {
            var connection = new FakeConnection();
            var fakes = new Fakes();
            var monitor = new DeviceProximityMonitor(new BleDevice(connection, null) { IsInitialized = true }, fakes, fakes, fakes);
            // IsEnabled is left false, so the first refusal is ProximityIsNotEnabled.
            var settings = new ProximityMonitorSettings { UnlockProximity = 60, LockProximity = 30 };
            monitor.SetSettings(settings);
            await Refused(monitor, ValvavanErrorCode.ProximityIsNotEnabled);

            // The settings object is changed and passed again; each change here is applied through
            // SetSettings.
            settings.IsEnabled = true;
            monitor.SetSettings(settings);
            // Before any reading arrives, the key counts as out of proximity.
            await Refused(monitor, ValvavanErrorCode.ValvavanKeyNotInProximity);
            connection.State = ConnectionState.Connected;
            connection.Rssi(-70);
            // -70 gives proximity 50: near enough not to lock, but below the unlock threshold of
            // 60.
            await Refused(monitor, ValvavanErrorCode.ValvavanKeyLogonDisabled);

            // -50 passes the proximity check, so the refusals now come from the login and then the
            // saved password.
            connection.Rssi(-50);
            await Refused(monitor, ValvavanErrorCode.LoginIsNotDefined);
            settings.UnlockLogin = "me";
            monitor.SetSettings(settings);
            await Refused(monitor, ValvavanErrorCode.PasswordIsNotSaved);
            // No refusal got as far as a logon.
            Assert.Equal(0, fakes.Logons);
        }

        #region Helpers

        /// <summary>
        /// The awaited unlock must throw a ValvavanException with exactly this code.
        /// </summary>
        static async Task Refused(DeviceProximityMonitor monitor, ValvavanErrorCode code)
        {
            var ex = await Assert.ThrowsAsync<ValvavanException>(() => monitor.TryUnlockWorkstation());
            Assert.Equal(code, ex.ErrorCode);
        }

        /// <summary> Proximity on, as in the README; returns once the monitor has seen the key near. </summary>
        static NSUuid Enable(DaemonHost host, bool manual)
        {
            var id = host.InitializeKey();
            host.Ui.Request(ServerRequest.StartProximityMonitoring).AssertOk();
            Update(host, id, manual, "me", ScreenPassword).AssertOk();
            WaitReadings(host);
            return id;
        }

        /// <summary> Two readings, so that the second was taken after the last request's reply. </summary>
        static void WaitReadings(DaemonHost host)
        {
            host.Ui.WaitEvent(ServerEvent.ProximityUpdated, null, host.Ui.Mark, Wait);
            host.Ui.WaitEvent(ServerEvent.ProximityUpdated, null, host.Ui.Mark, Wait);
        }

        static NSDictionary Update(DaemonHost host, NSUuid id, bool manual, string login, string password)
        {
            // Always sends IsEnabled true with thresholds of 60 to unlock and 30 to lock; login
            // and password pass through as given, null included.
            return host.Ui.Request(ServerRequest.UpdateDevice, ("Id", id), ("IsEnabled", true), ("IsManualUnlock", manual),
                ("UnlockProximity", 60), ("LockProximity", 30), ("UnlockLogin", login), ("Password", password));
        }

        static void SetRssi(DaemonHost host, int rssi)
        {
            // The key only takes the new value once the world is saved.
            host.Key.Rssi = rssi;
            host.SaveWorld();
        }

        static int Proximity(NSDictionary update, NSUuid id)
        {
            // Gives -1 when the update has no entry for this key, so a predicate waiting for a
            // value keeps waiting.
            return DaemonHost.FindDevice(update, id)?.Int("Proximity") ?? -1;
        }

        sealed class FakeConnection : IBleConnection
        {
            public string DeviceId => "5B9C1F7E-2D3A-4B6C-8E9F-0A1B2C3D4E5F";
            public ConnectionState State { get; set; }
            public string DeviceName => "Valvavan-1A2B3";
            public bool IsBoot => false;
            /// <summary>
            /// Handlers are dropped, so no state change is ever raised; the test sets State
            /// directly.
            /// </summary>
            public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged { add { } remove { } }
            public event EventHandler<DeviceEventReceivedEventArgs> DeviceEventReceived;
            public Task WaitForConnect(bool reconnect, int timeout = -1, CancellationToken cancellationToken = default) => Task.CompletedTask;
            public void Disconnect() { }
            /// <summary>
            /// The int goes through sbyte to byte, so -70 travels as the two's-complement byte 186.
            /// </summary>
            public void Rssi(int rssi) => DeviceEventReceived?.Invoke(this, new DeviceEventReceivedEventArgs(BleEventCode.Rssi, (byte)(sbyte)rssi, 0));
        }

        /// <summary> The monitor's manager, screen and log: nothing but a count of unlocks. </summary>
        sealed class Fakes : IProximityMonitorsManager, IWorkstationLockerUnlocker, ILog
        {
            /// <summary>
            /// Counts the calls to LogonAsync.
            /// </summary>
            public int Logons;
            public bool TemporaryDisabled { get; set; }
            public IDeviceProximityMonitor FindMonitor(string login) => null;
            public IDeviceProximityMonitor FindMonitor(BleDevice device) => null;
            public IDeviceProximityMonitor FindMonitorById(string deviceId) => null;
            /// <summary>
            /// These two throw NotSupportedException, so a call to either fails the test.
            /// </summary>
            public IDeviceProximityMonitor FindNearestMonitorByMachineName(string machineName, out string description) => throw new NotSupportedException();
            public Task UpdateMonitorSettingsAsync(string deviceId, ProximityMonitorSettings monitorSettings) => throw new NotSupportedException();
            public void ResetState() { }
            public void Shutdown() { }
            public string GetUserList() => null;
            public Task LockAsync(string login) => Task.CompletedTask;
            /// <summary>
            /// Task.FromResult with the new count serves as the returned Task.
            /// </summary>
            public Task LogonAsync(string login, string password, string deviceId) => Task.FromResult(++Logons);
            public void SetLocker(IWorkstationLocker locker) { }
            public void SetUnlocker(IWorkstationUnlocker unlocker) { }
            public void WriteLine(string source, string message, LogErrorSeverity severity, string stackTrace) { }
            public void WriteLine(string source, Exception ex, LogErrorSeverity severity) { }
            public void WriteDebugLine(string source, Exception ex, LogErrorSeverity severity) { }
            public void WriteDebugLine(string source, string message, LogErrorSeverity severity) { }
        }

        #endregion
    }
}
