/*
 * Tests firmware updates for the key from end to end through a DaemonHost and the test portal:
 * finding the portal's update, skipping it, downloading the image and checking its MD5, and
 * writing an image through the bootloader. The Rules tests instead use FirmwareUpdateChecker,
 * BootCommitCommand and FirmwareImageUploader directly. They run them against FakeBoot, a boot
 * link that records every frame and answers it itself, and OneDevice, a devices manager holding
 * one key. Long operations are followed through LongOperationUpdated events from a mark taken just
 * before each request, and WaitDone matches the end event by its error code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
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
    using Portal = Valvavan.Tests.Harness.Portal;

    /// <summary>
    /// Firmware: the portal's update offered for the key, skipping it, downloading the image and
    /// writing it to the key through its bootloader.
    /// </summary>
    [Collection("Daemon")]
    public class FirmwareTests
    {
        [Fact]
        public void CheckForFirmwareUpdatesOffersThePortalsFirmwareForTheKey()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();

                // One update is expected for the logged-on key; Check returns the
                // FirmwareUpdateAvailable event that announces it.
                var entry = Check(host, 1);
                Assert.Equal(id.AsString(), entry.Str("Id"));
                Assert.Equal(Portal.FirmwareVersion, entry.Str("Version"));
                Assert.Equal($"fw-{Portal.FirmwareVersion}", entry.Str("Name"));
                // The portal serves the image from this path, and its MD5 must match that of the
                // image file in the portal's folder.
                Assert.Equal(Portal.Url + "files/0", entry.Str("Url"));
                Assert.Equal(Md5(File.ReadAllBytes(Path.Combine(Portal.Folder, "firmware.img"))), entry.Str("Md5sum"));

                // GetAvailableFwVersion must answer with exactly the fields the announcement event
                // carried.
                var available = host.Ui.Request(ServerRequest.GetAvailableFwVersion, ("Id", id));
                available.AssertOk();
                foreach (string field in new[] { "Title", "Name", "Version", "Bootloader", "Url", "Md5sum", "Changelog", "ChangelogContent" })
                    Assert.Equal(entry.Str(field), available.Str(field));
            }
        }

        [Fact]
        public void LogonAnnouncesTheKeysUpdateWithoutACheckRequest()
        {
            using (var host = new DaemonHost())
            {
                // The mark is taken before logon, because the announcement is sent during logon
                // itself.
                int mark = host.Ui.Mark;
                var id = host.LogonWithKey();

                var entry = host.Ui.WaitEvent(ServerEvent.FirmwareUpdateAvailable, null, mark);
                Assert.Equal(id.AsString(), entry.Str("Id"));
                Assert.Equal(Portal.FirmwareVersion, entry.Str("Version"));
            }
        }

        [Fact]
        public void SkipFirmwareUpdateIsAcceptedAndTheUsersOwnCheckStillOffersTheVersion()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                var entry = Check(host, 1);

                // The request is accepted for the version just offered.
                host.Ui.Request(ServerRequest.SkipFirmwareUpdate, ("Id", id), ("Version", entry.Str("Version"))).AssertOk();

                // A check the user asks for still counts the skipped version.
                Check(host, 1);
            }
        }

        [Fact]
        public void DownLoadFirmwareFetchesTheImageAndChecksItsMd5()
        {
            using (var host = new DaemonHost())
            {
                host.LogonWithKey();
                var entry = Check(host, 1);
                string path = Path.Combine(host.Folder, "fw.img");

                int lo = host.ReserveLongOperation();
                int mark = host.Ui.Mark;
                // The download runs as a long operation: the request only starts it, and its
                // outcome comes in the end event.
                host.Ui.Request(ServerRequest.DownLoadFirmware, ("LongOperationId", lo), ("Url", entry.Str("Url")), ("FilePath", path), ("Md5sum", entry.Str("Md5sum"))).AssertOk();
                WaitDone(host, lo, mark, ValvavanErrorCode.Ok);
                // The downloaded file must equal the portal's image byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(Portal.Folder, "firmware.img")), File.ReadAllBytes(path));

                lo = host.ReserveLongOperation();
                mark = host.Ui.Mark;
                // A hash of 32 '0' characters does not match the image, so the download must end
                // with FileIsCorrupted.
                host.Ui.Request(ServerRequest.DownLoadFirmware, ("LongOperationId", lo), ("Url", entry.Str("Url")), ("FilePath", path), ("Md5sum", new string('0', 32))).AssertOk();
                WaitDone(host, lo, mark, ValvavanErrorCode.FileIsCorrupted);
            }
        }

        [Fact]
        public void UpdateFirmwareWritesTheImageThroughTheBootloaderAndTheKeyComesBack()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                // Turns on proximity lock and unlock for the key, so the end of the test can check
                // that the update turns it on again.
                host.Ui.Request(ServerRequest.UpdateDevice, ("Id", id), ("IsEnabled", true), ("IsManualUnlock", false), ("UnlockProximity", 60),
                    ("LockProximity", 30), ("UnlockLogin", "me"), ("Password", host.World.ScreenPassword)).AssertOk();

                // First an update that leaves the bootloader alone, to 1.3.0, then one that also
                // updates the bootloader, to 1.4.0.
                foreach (var (updateBoot, minor) in new[] { (false, (byte)3), (true, (byte)4) })
                {
                    string path = Path.Combine(host.Folder, $"fw{minor}.img");
                    // The image is built locally for version 1.minor.0 rather than downloaded, so
                    // each pass can be told apart by the version the key reports afterwards.
                    File.WriteAllBytes(path, FirmwareImage.Build(1, minor, 0));

                    int lo = host.ReserveLongOperation();
                    int mark = host.Ui.Mark;
                    host.Ui.Request(ServerRequest.UpdateFirmware, ("Id", id), ("LongOperationId", lo), ("FilePath", path), ("UpdateBoot", updateBoot)).AssertOk();
                    WaitDone(host, lo, mark, ValvavanErrorCode.Ok);

                    // Step 4 is the bootloader pass.
                    Assert.Equal(updateBoot, host.Ui.Events(ServerEvent.LongOperationUpdated, mark).Any(x => x.Int("LongOperationId") == lo && x.Int("Step") == 4));
                    // The key has to reconnect out of boot mode and report the new version before
                    // the next pass starts.
                    var key = host.WaitDevice(id, x => x.Bool("IsConnected") && x.Str("FirmwareVersion") == $"1.{minor}.0", mark);
                    Assert.False(key.Bool("IsBoot"));
                    if (minor == 3)
                        Check(host, 0);
                }

                var device = DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id);
                Assert.True(device.Bool("UseToLockUnlockPC"), "proximity monitoring is not on again");
            }
        }

        [Fact]
        public void UpdateFirmwareWithAFileThatIsNotAnImageEndsWithWrongImageFile()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                string path = Path.Combine(host.Folder, "notes.txt");
                File.WriteAllText(path, "not a firmware image");

                int lo = host.ReserveLongOperation();
                int mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.UpdateFirmware, ("Id", id), ("LongOperationId", lo), ("FilePath", path), ("UpdateBoot", false)).AssertOk();
                // The image is refused with WrongImageFile, and the end event reports a false
                // Result.
                Assert.False(WaitDone(host, lo, mark, ValvavanErrorCode.WrongImageFile).Bool("Result"));
            }
        }

        [Fact]
        public void StopLongOperationCancelsTheUpdateAndASecondUpdateIsRefusedMeanwhile()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                string path = Path.Combine(host.Folder, "fw.img");
                File.WriteAllBytes(path, FirmwareImage.Build(1, 3, 0));

                // Both ids are reserved up front so that the second request can be sent while the
                // first update is still running.
                int lo = host.ReserveLongOperation(), second = host.ReserveLongOperation();
                int mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.UpdateFirmware, ("Id", id), ("LongOperationId", lo), ("FilePath", path), ("UpdateBoot", true)).AssertOk();
                // A second update of the same key is refused immediately, while the first one is
                // still running.
                host.Ui.Request(ServerRequest.UpdateFirmware, ("Id", id), ("LongOperationId", second), ("FilePath", path), ("UpdateBoot", true))
                    .AssertError(ValvavanErrorCode.DeviceIsAlreadyUpdating);
                host.Ui.Request(ServerRequest.StopLongOperation, ("LongOperationId", lo), ("Timeout", 1000)).AssertOk();

                // Stop ends the update with Cancelled and the end event marks it as cancelled.
                Assert.True(WaitDone(host, lo, mark, ValvavanErrorCode.Cancelled).Bool("IsCanceled"));
            }
        }

        [Fact]
        public void StopLongOperationWhileTheBootloaderConnectsEndsTheUpdate()
        {
            using (var host = new DaemonHost())
            {
                var id = host.LogonWithKey();
                string path = Path.Combine(host.Folder, "fw.img");
                File.WriteAllBytes(path, FirmwareImage.Build(1, 3, 0));

                int lo = host.ReserveLongOperation();
                int mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.UpdateFirmware, ("Id", id), ("LongOperationId", lo), ("FilePath", path), ("UpdateBoot", true)).AssertOk();
                // The key drops its link to restart as its bootloader, whose link takes half a second to come up.
                host.WaitDevice(id, x => !x.Bool("IsConnected"), mark);
                // 200 ms after the disconnect falls inside the bootloader's half second, so the
                // stop arrives while the bootloader is still connecting.
                Thread.Sleep(200);
                host.Ui.Request(ServerRequest.StopLongOperation, ("LongOperationId", lo), ("Timeout", 1000)).AssertOk();

                Assert.True(WaitDone(host, lo, mark, ValvavanErrorCode.Cancelled).Bool("IsCanceled"));
            }
        }

        #region Rules

        [Fact]
        public async Task ASkippedVersionIsLeftOutOnlyByChecksThatAllowSkippingAndIsRemembered()
        {
            // The portal has to be running before the checker asks it for updates.
            Portal.Start();
            // Every run gets its own settings folder, so no skip saved by another run can affect
            // this one; the folder is deleted at the end.
            var env = new MacEnvironment { AppSettingsFolderPath = Path.Combine(DaemonHost.BaseTemp, "fwskip" + Guid.NewGuid().ToString("N")), WebApiUrl = Portal.Url };
            var log = new EventLogger(env);
            ValvavanCore.LoadConfig(env, log);
            // The checker reads only the key's id, type and version; its link stays down.
            var key = new BleDevice(new FakeBoot(false), log) { DeviceType = 1, FirmwareVersion = new Version(1, 2, 10) };
            var checker = new FirmwareUpdateChecker(log, new OneDevice(key));

            // The argument is whether skipped versions are left out: with true a skipped version
            // is not counted, with false it still is.
            Assert.Equal(1, await checker.CheckAsync(true));
            checker.SkipVersion(key.Id, new Version(Portal.FirmwareVersion));
            Assert.Equal(0, await checker.CheckAsync(true));
            Assert.Null(checker.GetFirmwareUpdateForDevice(key));
            Assert.Equal(1, await checker.CheckAsync(false));

            // The config is loaded again and a new checker still leaves the version out, so the
            // skip was saved with the settings, not only held in the first checker.
            ValvavanCore.LoadConfig(env, log);
            Assert.Equal(0, await new FirmwareUpdateChecker(log, new OneDevice(key)).CheckAsync(true));
            Directory.Delete(env.AppSettingsFolderPath, true);
        }

        [Fact]
        public async Task ImageHeaderChecksRefuseTheFileBeforeAnythingIsSent()
        {
            byte[] good = FirmwareImage.Build(1, 3, 0);
            byte[] badMagic = (byte[])good.Clone();
            // Flipping every bit of the first byte breaks the image's leading bytes and leaves the
            // rest intact.
            badMagic[0] ^= 0xFF;
            byte[] tooShort = good.Take(good.Length - 1).ToArray();
            byte[] noBootloader = (byte[])good.Clone();
            // Zeroes the four bytes at offset 36; the test expects this to count as a missing
            // bootloader only when the bootloader is to be written (boot true).
            BitConverter.GetBytes(0).CopyTo(noBootloader, 36);

            Assert.Equal(ValvavanErrorCode.WrongImageFile, await Upload(badMagic, false));
            Assert.Equal(ValvavanErrorCode.WrongImageFile, await Upload(tooShort, false));
            // Each of the three is refused before any frame is sent, which Upload checks.
            Assert.Equal(ValvavanErrorCode.MissingBootloaderInUpdateFile, await Upload(noBootloader, true));
        }

        [Fact]
        public async Task ARefusedBlockFailsItsCommitAndTheUploadAfterThreeTries()
        {
            var boot = new FakeBoot(true);
            // With the default CommitStatus the commit succeeds, which shows the refusal below
            // comes only from the changed status.
            await new BootCommitCommand(0, 0x1234).RunAsync(boot, true, 5000);

            // A commit answered with 0xE3 must fail with WRITE_ERROR.
            boot.CommitStatus = 0xE3;
            var refused = await Assert.ThrowsAsync<ValvavanException>(() => new BootCommitCommand(0, 0x1234).RunAsync(boot, true, 5000));
            Assert.Equal(ValvavanErrorCode.DeviceBootCommandStatusWRITE_ERROR, refused.ErrorCode);

            // The frames from the two commits above are cleared so that only the upload's frames
            // are counted.
            boot.Sent.Clear();
            Assert.Equal(ValvavanErrorCode.DeviceBootCommandStatusWRITE_ERROR, await Upload(FirmwareImage.Build(1, 3, 0), false, boot));
            // Each try starts again with an erase and stops at the first block.
            Assert.Equal(new byte[] { 1, 2, 4, 1, 2, 4, 1, 2, 4 }, boot.Sent.Select(x => x[0]).Where(x => x != 3).ToArray());
        }

        #endregion

        #region Helpers

        /// <summary> Checks for updates, expects count; returns the FirmwareUpdateAvailable event when there is one. </summary>
        static NSDictionary Check(DaemonHost host, int count)
        {
            // The mark comes before the request, so that the announcement the check triggers is
            // caught.
            int mark = host.Ui.Mark;
            var reply = host.Ui.Request(ServerRequest.CheckForFirmwareUpdates);
            reply.AssertOk();
            Assert.Equal(count, reply.Int("FoundUpdatesCount"));
            // With no update expected there is no event to wait for, and null is returned.
            return count == 0 ? null : host.Ui.WaitEvent(ServerEvent.FirmwareUpdateAvailable, null, mark);
        }

        /// <summary>
        /// The operation's end with that error code; events may arrive out of order, so a success
        /// is also checked for a later error.
        /// </summary>
        static NSDictionary WaitDone(DaemonHost host, int lo, int mark, ValvavanErrorCode code)
        {
            // The wait matches the error code too, so an end event with another code is ignored
            // until the 60-second limit.
            var done = host.Ui.WaitEvent(ServerEvent.LongOperationUpdated, x => x.Int("LongOperationId") == lo && !x.Bool("IsRunning") && x.Int("ErrorCode") == (int)code, mark, 60000);
            if (code == ValvavanErrorCode.Ok)
            {
                Assert.Equal(100, done.Double("Progress"));
                Assert.True(done.Bool("Result"));
                // After a success, no event for this operation may carry an error within the next
                // second, since a later failure could arrive out of order.
                Assert.False(host.Ui.HasEvent(ServerEvent.LongOperationUpdated, x => x.Int("LongOperationId") == lo && x.Int("ErrorCode") != 0, mark, 1000));
            }
            return done;
        }

        static async Task<ValvavanErrorCode> Upload(byte[] image, bool boot, FakeBoot connection = null)
        {
            // Without a given connection a fresh, connected FakeBoot is used, with nothing sent on
            // it yet.
            connection = connection ?? new FakeBoot(true);
            // The image is written to a unique temp file, which the uploader reads by path; the
            // finally block removes it.
            string path = Path.Combine(DaemonHost.BaseTemp, "fwimg" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(path, image);
            try
            {
                var uploader = new FirmwareImageUploader(path, new EventLogger(new MacEnvironment()));
                // Every case passed in here must fail, so the upload is expected to throw and its
                // error code is returned.
                var ex = await Assert.ThrowsAsync<ValvavanException>(() => uploader.RunAsync(boot, connection, new LongOperation(1)));
                // The uploader disconnects the link even when it fails.
                Assert.True(connection.Disconnects > 0);
                if (ex.ErrorCode != ValvavanErrorCode.DeviceBootCommandStatusWRITE_ERROR)
                    Assert.Empty(connection.Sent);
                return ex.ErrorCode;
            }
            finally
            {
                File.Delete(path);
            }
        }

        static string Md5(byte[] data)
        {
            // Lower-case hex, the form the daemon reports in Md5sum.
            return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
        }

        /// <summary> A boot key that answers every frame but Xfer with OK, and Commit with CommitStatus. </summary>
        sealed class FakeBoot : BleConnectionBase
        {
            public readonly List<byte[]> Sent = new List<byte[]>();
            /// <summary>
            /// The status byte sent back for commit frames (type 4); the tests change it to make a
            /// commit fail.
            /// </summary>
            public byte CommitStatus = 0xA5;
            /// <summary>
            /// Counts Disconnect calls; the link's state is left as it is.
            /// </summary>
            public int Disconnects;

            public FakeBoot(bool connected) : base("fake", new EventLogger(new MacEnvironment()))
            {
                // Only a connected fake reports the Connected state; the checker test uses an
                // unconnected one.
                if (connected)
                    OnConnectionStateChanged(ConnectionState.Connected);
            }

            public override bool IsBoot => true;
            public override string DeviceId => "0F1E2D3C-4B5A-6978-8796-A5B4C3D2E1F0";
            public override string DeviceName => "ValvavanBoot-fake";

            public override void Disconnect()
            {
                Disconnects++;
            }

            protected override Task SendPacketAsync(byte[] data)
            {
                // Replies are added from pool tasks, so the list is locked while a frame is added.
                lock (Sent)
                    Sent.Add(data);
                if (data[0] != 3)
                    Task.Run(() => OnPacketReceived(new byte[] { data[0], data[0] == 4 ? CommitStatus : (byte)0xA5 }));
                return Task.CompletedTask;
            }
        }

        /// <summary> A devices manager holding one key; only Devices is used by the checker. </summary>
        sealed class OneDevice : IBleDevicesManager
        {
            readonly BleDevice device;

            public OneDevice(BleDevice device)
            {
                this.device = device;
            }

            /// <summary>
            /// Always exactly one key.
            /// </summary>
            public IEnumerable<BleDevice> Devices => new[] { device };
            /// <summary>
            /// Adding or removing handlers does nothing, so no device events are ever raised.
            /// </summary>
            public event EventHandler<DeviceCollectionChangedEventArgs> DeviceAdded { add { } remove { } }
            public event EventHandler<DeviceCollectionChangedEventArgs> DeviceRemoved { add { } remove { } }
            public IEnumerable<BleDevice> GetUserDevices(string login) => Devices;
            public bool IsUserDevice(string login, string deviceId) => true;
            public BleDevice Find(string deviceId) => device;
            public BleDevice FindBySerialNo(string serialNo) => device;
            public BleDevice GetFirst() => device;
            /// <summary>
            /// The calls that change devices throw, so the test fails if the checker ever makes
            /// one.
            /// </summary>
            public Task RemoveAsync(string deviceId) => throw new NotSupportedException();
            public Task InitializeDeviceAsync(string deviceId, string login, string password) => throw new NotSupportedException();
            public Task InitializeDeviceAsync(BleDevice device, string login, string password) => throw new NotSupportedException();
            public Task UnregisterDeviceAsync(string deviceId, string login, string password) => throw new NotSupportedException();
            public Task UnregisterDeviceAsync(BleDevice device, string login, string password) => throw new NotSupportedException();
            public void UpdateDeviceSettings(BleDeviceSettings settings, string login) => throw new NotSupportedException();
            public void Shutdown()
            {
            }
        }

        #endregion
    }
}
