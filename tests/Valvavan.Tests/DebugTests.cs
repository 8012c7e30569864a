/*
 * Drives a daemon built in the test's own process through its Debug_ methods, covering discovery,
 * connecting and removing the test key. HOME and MAC_HOST are pointed at the host's folder and
 * settings before the Daemon is created, so that it starts from the host's files. The daemon is
 * initialised on its own background thread, which then runs a CFRunLoop, and the test waits for
 * Init to finish before making any calls. Each step's result is seen through the host's UI events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CoreFoundation;
using Foundation;
using Valvavan.Mac;
using Valvavan.Tests.Harness;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary>
    /// The daemon's public Debug_ methods, on a daemon in this process (the only one: the SDK
    /// is static), as a debugger would call them.
    /// </summary>
    [Collection("Daemon")]
    public class DebugTests
    {
        [Fact]
        public void DebugMethodsDiscoverConnectAndRemoveAKey()
        {
            using (var host = new DaemonHost(false))
            {
                Environment.SetEnvironmentVariable("HOME", host.Folder);
                Environment.SetEnvironmentVariable("MAC_HOST", host.HostSettingsPath);
                Daemon daemon = null;
                var ready = new ManualResetEventSlim();
                new Thread(() =>
                {
                    daemon = new Daemon();
                    daemon.Init();
                    ready.Set();
                    // The daemon's thread stays inside this run loop for the rest of the test;
                    // being a background thread, it does not keep the process alive.
                    CFRunLoop.Current.Run();
                }) { IsBackground = true }.Start();
                ready.Wait();
                host.WaitPoweredOn();

                int mark = host.Ui.Mark;
                daemon.Debug_StartDiscovery();
                host.Ui.WaitEvent(ServerEvent.DeviceDiscovered, null, mark);
                daemon.Debug_StopDiscovery();

                var id = new NSUuid(host.Key.Identifier);
                // The connect call runs off the test thread, and its result is awaited through the
                // device events instead.
                Task.Run(() => daemon.Debug_ConnectDevice(id.AsString()));
                host.WaitDevice(id, x => x.Bool("IsConnected"), mark);

                // A new mark keeps the earlier device lists, which still hold the key, from
                // matching the wait for its removal.
                mark = host.Ui.Mark;
                daemon.Debug_RemoveDevice(id.AsString());
                host.Ui.WaitEvent(ServerEvent.DevicesUpdated, x => DaemonHost.FindDevice(x, id) == null, mark);
            }
        }
    }
}
