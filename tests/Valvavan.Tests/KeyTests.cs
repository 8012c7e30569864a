/*
 * Tests what the daemon does with a simulated key, driven only through UI requests and events.
 * Each test builds its own DaemonHost and disposes it at the end. A mark is taken before each
 * action, so only later events count. The daemon's settings file and its output lines are checked
 * as raw text. The Daemon collection keeps these tests from running in parallel with the other
 * tests in that collection.
 */
using System;
using System.IO;
using System.Linq;
using Foundation;
using Valvavan.Mac;
using Valvavan.SDK;
using Valvavan.Tests.Harness;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary> The key's jobs through the daemon: discovery, connecting, its commands and removal. </summary>
    [Collection("Daemon")]
    public class KeyTests
    {
        static NSDictionary Discovered(NSDictionary e)
        {
            // A DeviceDiscovered event nests the device's fields under this key.
            return (NSDictionary)e.ValueForKey(new NSString("discoveredDevice"));
        }

        static string SettingsFile(DaemonHost host)
        {
            // The settings are searched as plain text for the key's identifier, not parsed.
            return File.ReadAllText(Path.Combine(host.Folder, ".config", "Valvavan Safe", "Settings", "settings.json"));
        }

        [Fact]
        public void DiscoveryReportsKeysInRangeUntilItIsStopped()
        {
            using (var host = new DaemonHost())
            {
                int mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.StartDiscovery).AssertOk();
                var found = Discovered(host.Ui.WaitEvent(ServerEvent.DeviceDiscovered, null, mark));
                Assert.Equal(host.Key.Name, found.Str("Name"));
                Assert.Equal(host.Key.Identifier, found.Str("Id"));
                // 83 is the proximity the daemon reports for the host's default key.
                Assert.Equal(83, found.Double("Proximity"));

                host.Ui.Request(ServerRequest.StopDiscovery).AssertOk();
                // This second key is added to the world only after discovery stops, so it can
                // first appear only in the second discovery round.
                var other = new KeySettings { Name = "Valvavan-9Z9Z9", Identifier = "0D8E2B4A-7C61-4F3E-9A5B-1C2D3E4F5A6B", Rssi = -70 };
                host.World.Keys.Add(other);
                host.SaveWorld();
                mark = host.Ui.Mark;
                // Three quiet seconds after the stop, with a new key in range, show that discovery
                // really stopped.
                Assert.False(host.Ui.HasEvent(ServerEvent.DeviceDiscovered, null, mark, 3000));

                host.Ui.Request(ServerRequest.StartDiscovery).AssertOk();
                // Both waits use the same mark, so the two keys may be reported in either order.
                found = Discovered(host.Ui.WaitEvent(ServerEvent.DeviceDiscovered, x => Discovered(x).Str("Name") == other.Name, mark));
                // The added key's RSSI of -70 is reported as a proximity of 50.
                Assert.Equal(50, found.Double("Proximity"));
                host.Ui.WaitEvent(ServerEvent.DeviceDiscovered, x => Discovered(x).Str("Name") == host.Key.Name, mark);
            }
        }

        [Fact]
        public void ConnectedKeyIsSavedAndReconnectsAfterARestart()
        {
            using (var host = new DaemonHost())
            {
                // Requests take the id as an NSUuid built from the key's identifier string.
                var id = new NSUuid(host.Key.Identifier);
                int mark = host.Ui.Mark;
                host.Ui.Request(ServerRequest.ConnectDiscoveredDevice, ("Id", id)).AssertOk();
                // Connecting by itself stores nothing: no DevicesUpdated event comes and the
                // stored list stays empty.
                Assert.False(host.Ui.HasEvent(ServerEvent.DevicesUpdated, null, mark, 3000));
                Assert.Empty(host.Ui.Request(ServerRequest.GetDevices).List("storedDevices"));

                mark = host.Ui.Mark;
                // Only after the key is initialized does it show as connected with its name,
                // firmware and serial, and its identifier reach the settings file.
                host.InitializeKey();
                var device = host.WaitDevice(id, x => x.Bool("IsConnected"), mark);
                Assert.Equal(host.Key.Name, device.Str("Name"));
                Assert.Equal("1.2.10", device.Str("FirmwareVersion"));
                Assert.Equal(host.Key.SerialNumber, device.Str("SerialNo"));
                Assert.Contains(host.Key.Identifier, SettingsFile(host));

                mark = host.Ui.Mark;
                // No connect request follows the restart, so the reconnection has to come from the
                // saved settings.
                host.Restart();
                device = host.WaitDevice(id, x => x.Bool("IsConnected") && x.Bool("IsPropertiesLoaded"), mark);
                Assert.Equal(host.Key.SerialNumber, device.Str("SerialNo"));
                // The key keeps its storage, with the account password that keeps it initialized.
                host.WaitLoaded(id);
                Assert.True(DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id).Bool("IsInitialized"));
            }
        }

        [Fact]
        public void GetDevicesFillsEveryFieldFromTheKey()
        {
            using (var host = new DaemonHost())
            {
                // Battery and RSSI are saved before connecting, so the key reports them from the
                // start; 12 percent counts as low.
                host.Key.Battery = 12;
                host.Key.Rssi = -64;
                host.SaveWorld();
                var id = host.ConnectKey();

                var d = DaemonHost.FindDevice(host.Ui.Request(ServerRequest.GetDevices), id);
                // Guid.ToByteArray stores the first three groups of the identifier byte-reversed.
                // The expected ChipId is the first 8 of these bytes and ChipHardwareId the next 4,
                // in uppercase hex.
                byte[] chip = new Guid(host.Key.Identifier).ToByteArray();
                Assert.Equal(12, d.Int("BatteryPercent"));
                Assert.True(d.Bool("IsLowBattery"));
                Assert.Equal(60, d.Double("Proximity"));
                Assert.False(d.Bool("IsError") || d.Bool("IsBoot") || d.Bool("IsInitialized"));
                Assert.Equal(0, d.Int("ErrorCode"));
                Assert.True(d.Bool("IsConnected") && d.Bool("IsPropertiesLoaded") && d.Bool("IsSupportsDynamicStorage"));
                Assert.Equal(host.Key.Name, d.Str("Name"));
                Assert.Equal(1, d.Int("DeviceType"));
                Assert.Equal("Valvavan Key", d.Str("DeviceTypeString"));
                Assert.Equal("1.2.10", d.Str("FirmwareVersion"));
                Assert.Equal("6.1.0", d.Str("SoftdeviceVersion"));
                Assert.Equal("1.1.0", d.Str("BootloaderVersion"));
                Assert.Equal(25, d.Int("Temperature"));
                Assert.Equal(host.Key.SerialNumber, d.Str("SerialNo"));
                Assert.Equal(host.Key.Mac, d.Str("MAC"));
                Assert.Equal(Convert.ToHexString(chip, 0, 8), d.Str("ChipId"));
                Assert.Equal(Convert.ToHexString(chip, 8, 4), d.Str("ChipHardwareId"));
            }
        }

        [Fact]
        public void MakeSoundPlaysOnTheKeyAndAnUnknownIdIsNotFound()
        {
            using (var host = new DaemonHost())
            {
                var id = host.ConnectKey();
                // OutputMark is a position in the host's output, and WaitForOutput only looks at
                // text after it.
                int mark = host.OutputMark;
                host.Ui.Request(ServerRequest.MakeSound, ("Id", id)).AssertOk();
                Assert.True(host.WaitForOutput($"key {host.Key.Name}: sound pattern 1 (1, 1, 1, 1)", mark));

                // A random Guid names no known device, so the request fails with DeviceNotFound.
                host.Ui.Request(ServerRequest.MakeSound, ("Id", new NSUuid(Guid.NewGuid()))).AssertError(ValvavanErrorCode.DeviceNotFound);
            }
        }

        [Fact]
        public void InputTextViaHidTypesTheTextAndSendsNothingWhenEmpty()
        {
            using (var host = new DaemonHost())
            {
                host.ConnectKey();
                int mark = host.OutputMark;
                // The empty text is sent first, so by the time the later text is typed, any input
                // from the empty request would already show.
                host.Ui.Request(ServerRequest.InputTextViaHid, ("Text", "")).AssertOk();
                string text = "hello, a text longer than one packet: äöü";
                host.Ui.Request(ServerRequest.InputTextViaHid, ("Text", text)).AssertOk();

                Assert.True(host.WaitForOutput($"HID input \"{text}\"", mark));
                // The whole output is searched, so no empty HID input may appear anywhere.
                Assert.DoesNotContain("HID input \"\"", host.Output);
            }
        }

        [Fact]
        public void StorageUsageIsTheKeysAndFollowsWrites()
        {
            using (var host = new DaemonHost())
            {
                var id = host.ConnectKey();
                var usage = host.Ui.Request(ServerRequest.GetStorageUsage, ("Id", id));
                usage.AssertOk();
                // A freshly connected key has no records yet; these are the totals the simulated
                // key reports.
                Assert.Equal((32768, 32756, 0), (usage.Int("TotalSpace"), usage.Int("FreeSpace"), usage.Int("RecordCount")));

                // Linking the key to a login makes the daemon store the account password on it.
                host.Ui.Request(ServerRequest.InitializeDevice, ("Id", id), ("Login", "alice@example.com"), ("Password", "alice-pw")).AssertOk();
                // The record is written after InitializeDevice replies, so usage is polled every
                // 200 ms for up to 20 s until a record appears.
                var deadline = DateTime.UtcNow.AddSeconds(20);
                while ((usage = host.Ui.Request(ServerRequest.GetStorageUsage, ("Id", id))).Int("RecordCount") == 0)
                {
                    Assert.True(DateTime.UtcNow < deadline, "no record was written");
                    System.Threading.Thread.Sleep(200);
                }
                Assert.Equal(32768, usage.Int("TotalSpace"));
                // The new record uses space, so free space must drop below its value from before
                // initialization.
                Assert.True(usage.Int("FreeSpace") < 32756);
            }
        }

        [Fact]
        public void RemoveDeviceForgetsTheKeyAndItsConnection()
        {
            using (var host = new DaemonHost())
            {
                var id = host.ConnectKey();
                // After removal, the key is missing both from the stored list and from the
                // settings file.
                host.Ui.Request(ServerRequest.RemoveDevice, ("Id", id)).AssertOk();

                Assert.Empty(host.Ui.Request(ServerRequest.GetDevices).List("storedDevices"));
                Assert.DoesNotContain(host.Key.Identifier, SettingsFile(host));

                // Its connection went with it: the key can be connected again.
                host.ConnectKey();
            }
        }
    }
}
