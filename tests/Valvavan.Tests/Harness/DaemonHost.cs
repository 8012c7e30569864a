/*
 * Runs the daemon under test as a child process and drives it the way the UI would, through the
 * UiPort message port. The constructor makes a fresh folder, writes the HostWorld there as the
 * host settings file, and by default starts the daemon; the child gets that file as MAC_HOST and
 * the folder as HOME and TMPDIR. Start waits until the port answers a Ping and, when the world's
 * adapter is PoweredOn, until the daemon reports that state. Output lines from both streams are
 * gathered under a lock so tests can wait for text printed after a mark. The region at the end
 * chains port requests into the setup steps that tests share.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Foundation;
using Valvavan.Infrastructure;
using Valvavan.Mac;
using Valvavan.SDK;
using Xunit;

namespace Valvavan.Tests.Harness
{
    /// <summary> One key of the host settings file, as the simulated key reads it. </summary>
    public class KeySettings
    {
        /// <summary>
        /// The defaults describe one key in range; ConnectKey picks the discovered device whose
        /// Name equals this Name.
        /// </summary>
        public string Name { get; set; } = "Valvavan-1A2B3";
        public string Identifier { get; set; } = "5B9C1F7E-2D3A-4B6C-8E9F-0A1B2C3D4E5F";
        public int Rssi { get; set; } = -50;
        public bool InRange { get; set; } = true;
        public string SerialNumber { get; set; } = "VK-000123";
        public string Mac { get; set; } = "C4:7F:51:0A:2B:3C";
        public string FirmwareVersion { get; set; } = "1.2.10";
        public int Battery { get; set; } = 85;
        public int ButtonPresses { get; set; }
    }

    /// <summary> The host settings file (MAC_HOST): the world the stand-ins simulate. </summary>
    public class HostWorld
    {
        public string Adapter { get; set; } = "PoweredOn";
        public string ScreenPassword { get; set; } = "mac-password";
        public List<KeySettings> Keys { get; set; } = new List<KeySettings> { new KeySettings() };
    }

    /// <summary>
    /// The daemon started as its Program starts it, in a child process with a fresh HOME and
    /// TMPDIR and a host settings file of the test's; the test talks to it over the port.
    /// </summary>
    public sealed class DaemonHost : IDisposable
    {
        internal static readonly string BaseTemp = Path.GetTempPath();

        readonly List<string> output = new List<string>();
        Process process;

        public string Folder { get; }
        public HostWorld World { get; } = new HostWorld();
        public UiPort Ui { get; }

        public KeySettings Key
        {
            // Throws when a test has emptied World.Keys.
            get { return World.Keys[0]; }
        }

        /// <summary> Without start, the folder, settings and port are ready for a daemon in this process. </summary>
        public DaemonHost(bool start = true)
        {
            // An eight-hex-digit random suffix keeps hosts in one test run apart.
            Folder = Path.Combine(BaseTemp, "vk" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            // This sets TMPDIR for the test process itself, so a daemon created with start false
            // works in the same fresh folder.
            Environment.SetEnvironmentVariable("TMPDIR", Folder);
            SaveWorld();
            Ui = new UiPort();
            try
            {
                if (start)
                    Start();
            }
            catch
            {
                // Without this, a failed start would leave the child process running and the
                // folder on disk.
                Dispose();
                throw;
            }
        }

        public string HostSettingsPath
        {
            get { return Path.Combine(Folder, "host.json"); }
        }

        /// <summary> Writes the world; the stand-ins see the change within a second. </summary>
        public void SaveWorld()
        {
            var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
            string temp = HostSettingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(World, options));
            File.Move(temp, HostSettingsPath, true);
        }

        public void Start()
        {
            string daemon = typeof(Daemon).Assembly.Location;
            var info = new ProcessStartInfo("dotnet", $"exec \"{daemon}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            info.Environment["MAC_HOST"] = HostSettingsPath;
            info.Environment["HOME"] = Folder;
            info.Environment["TMPDIR"] = Folder;
            // Removed so the child does not inherit the test runner's value.
            info.Environment.Remove("XDG_CONFIG_HOME");

            process = new Process { StartInfo = info };
            process.OutputDataReceived += (sender, e) => AddOutput(e.Data);
            process.ErrorDataReceived += (sender, e) => AddOutput(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            var ping = NSKeyedArchiver.ArchivedDataWithRootObject(new NSMutableDictionary());
            var deadline = DateTime.UtcNow.AddSeconds(30);
            // TrySend fails until the daemon has set up its port. Polling every 100 ms for up to
            // 30 seconds, the wait stops early if the child exits, and the assert message includes
            // the output gathered so far.
            while (!UiPort.TrySend((int)ServerRequest.Ping, ping))
            {
                Assert.True(DateTime.UtcNow < deadline && !process.HasExited, "the daemon did not start:\n" + Output);
                Thread.Sleep(100);
            }
            // With any other adapter value, the test itself checks what the daemon reports.
            if (World.Adapter == "PoweredOn")
                WaitPoweredOn();
        }

        public void WaitPoweredOn()
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            int state;
            // The state is read again on each pass, every 100 ms, for up to 30 seconds; the last
            // value read goes into the failure message.
            while ((state = Ui.Request(ServerRequest.GetAdapterState).Int("adapterState")) != (int)BluetoothAdapterState.PoweredOn)
            {
                Assert.True(DateTime.UtcNow < deadline, "the adapter did not power on: " + state);
                Thread.Sleep(100);
            }
        }

        public void Stop()
        {
            // This does nothing when the daemon was never started or has already exited.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// The folder and world stay the same, so the new daemon finds what the old one wrote under
        /// HOME.
        /// </summary>
        public void Restart()
        {
            Stop();
            Start();
        }

        public void Dispose()
        {
            Stop();
            Ui.Close();
            try
            {
                // A folder still in use is left behind rather than failing the test.
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }

        void AddOutput(string line)
        {
            // A null line marks the end of that stream.
            if (line == null)
                return;
            lock (output)
            {
                output.Add(line);
                // This wakes every WaitForOutput caller, so it can scan the new line.
                Monitor.PulseAll(output);
            }
        }

        public string Output
        {
            get
            {
                lock (output)
                    return string.Join("\n", output);
            }
        }

        /// <summary>
        /// Pass this count as since to WaitForOutput. With a mark of 12, the first 12 lines are
        /// skipped, so text printed before the mark does not count.
        /// </summary>
        public int OutputMark
        {
            get
            {
                lock (output)
                    return output.Count;
            }
        }

        /// <summary> Whether the daemon prints a line containing text, after the mark, in time. </summary>
        public bool WaitForOutput(string text, int since = 0, int timeoutMs = 20000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (output)
            {
                // On each wake, all lines after since are scanned again.
                while (!output.Skip(since).Any(x => x.Contains(text)))
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        return false;
                    // Wait releases the lock while it sleeps, so AddOutput can append lines; the
                    // time left is worked out again on each pass.
                    Monitor.Wait(output, left);
                }
                return true;
            }
        }

        #region Steps every job starts with

        /// <summary> Discovers and connects the first key; returns its id once it is listed as connected. </summary>
        public NSUuid ConnectKey()
        {
            // The mark is taken before discovery starts, so events sent before it are ignored and
            // events that arrive early are not lost.
            int mark = Ui.Mark;
            Ui.Request(ServerRequest.StartDiscovery).AssertOk();
            var found = Ui.WaitEvent(ServerEvent.DeviceDiscovered, x => ((NSDictionary)x.ValueForKey(new NSString("discoveredDevice"))).Str("Name") == Key.Name, mark);
            var id = (NSUuid)((NSDictionary)found.ValueForKey(new NSString("discoveredDevice"))).ValueForKey(new NSString("Id"));
            Ui.Request(ServerRequest.StopDiscovery).AssertOk();

            Ui.Request(ServerRequest.ConnectDiscoveredDevice, ("Id", id)).AssertOk();
            WaitDevice(id, x => x.Bool("IsConnected"), mark);
            return id;
        }

        /// <summary> Waits for a DevicesUpdated event in which the key matches. </summary>
        public NSDictionary WaitDevice(NSUuid id, Func<NSDictionary, bool> match, int since)
        {
            // FindDevice yields null for an update that does not list the key, so such an update
            // is skipped.
            var update = Ui.WaitEvent(ServerEvent.DevicesUpdated, x => FindDevice(x, id) is NSDictionary d && match(d), since);
            return FindDevice(update, id);
        }

        public static NSDictionary FindDevice(NSDictionary devicesReply, NSUuid id)
        {
            // The key is matched by comparing the listed Id string with the id's string form; null
            // means the key is not listed.
            return devicesReply.List("storedDevices").FirstOrDefault(x => x.Str("Id") == id.AsString());
        }

        public void Logon(string login = Portal.Login, string password = Portal.Password)
        {
            Ui.Request(ServerRequest.Logon, ("Login", login), ("Password", password), ("Host", Portal.Url)).AssertOk();
        }

        /// <summary> Logged on, with the key connected and its accounts loaded. </summary>
        public NSUuid LogonWithKey()
        {
            // Portal.Start returns at once after its first call, so every host shares one portal.
            Portal.Start();
            var id = ConnectKey();
            Logon();
            WaitLoaded(id);
            return id;
        }

        /// <summary> Logged on, with the key connected, initialized for the user and its accounts loaded. </summary>
        public NSUuid InitializeKey()
        {
            var id = LogonWithKey();
            Ui.Request(ServerRequest.InitializeDevice, ("Id", id), ("Login", Portal.Login), ("Password", Portal.Password)).AssertOk();
            // If the state stays Loaded throughout initialization, this returns at once.
            WaitLoaded(id);
            return id;
        }

        /// <summary> Waits until the password manager has read the key's storage. </summary>
        public void WaitLoaded(NSUuid id)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            // Each check sends a GetDevices request; the loop polls every 100 ms for up to 20
            // seconds.
            while (DeviceState(id) != (int)LoadState.Loaded)
            {
                Assert.True(DateTime.UtcNow < deadline, "the key's accounts were not loaded");
                Thread.Sleep(100);
            }
        }

        public int ReserveLongOperation()
        {
            return Ui.Request(ServerRequest.ReserveLongOperation).Int("LongOperationId");
        }

        public int DeviceState(NSUuid id)
        {
            return FindDevice(Ui.Request(ServerRequest.GetDevices), id).Int("State");
        }

        #endregion
    }
}
