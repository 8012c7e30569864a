/*
 * Starts the daemon through DaemonHost and checks that Ping returns the daemon's current time. It
 * also checks that the adapter state follows power changes the test writes into the harness's
 * world, both when read on request and when pushed to the UI as events.
 */
using System;
using Valvavan.Mac;
using Valvavan.SDK;
using Valvavan.Tests.Harness;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary> The daemon as its Program starts it: it answers, and follows the adapter. </summary>
    [Collection("Daemon")]
    public class StartTests
    {
        [Fact]
        public void PingAnswersWithTheDaemonsTime()
        {
            using (var host = new DaemonHost())
            {
                var reply = host.Ui.Request(ServerRequest.Ping);

                reply.AssertOk();
                var time = DateTime.Parse(reply.Str("curentTime"));
                // The parsed time must be within a minute of the test's own clock.
                Assert.True(Math.Abs((DateTime.Now - time).TotalMinutes) < 1);
            }
        }

        [Fact]
        public void AdapterStateFollowsTheHostAndItsEventsReachTheUi()
        {
            using (var host = new DaemonHost())
            {
                Assert.Equal((int)BluetoothAdapterState.PoweredOn, host.Ui.Request(ServerRequest.GetAdapterState).Int("adapterState"));

                // The mark is taken before the change, so the change event is not missed.
                int mark = host.Ui.Mark;
                host.World.Adapter = "PoweredOff";
                host.SaveWorld();
                var off = host.Ui.WaitEvent(ServerEvent.AdapterStateChanged, null, mark);
                Assert.Equal((int)BluetoothAdapterState.PoweredOn, Changed(off).Int("OldState"));
                Assert.Equal((int)BluetoothAdapterState.PoweredOff, Changed(off).Int("NewState"));
                Assert.Equal((int)BluetoothAdapterState.PoweredOff, host.Ui.Request(ServerRequest.GetAdapterState).Int("adapterState"));

                mark = host.Ui.Mark;
                host.World.Adapter = "PoweredOn";
                host.SaveWorld();
                // Powering on reports LoadingKnownDevices and then PoweredOn. Both waits start
                // from the same mark, so each only has to occur after the switch.
                host.Ui.WaitEvent(ServerEvent.AdapterStateChanged, x => Changed(x).Int("NewState") == (int)BluetoothAdapterState.LoadingKnownDevices, mark);
                host.Ui.WaitEvent(ServerEvent.AdapterStateChanged, x => Changed(x).Int("NewState") == (int)BluetoothAdapterState.PoweredOn, mark);
            }
        }

        /// <summary>
        /// Events hold the old and new states in a nested dictionary under "adapterStateChanged".
        /// </summary>
        static Foundation.NSDictionary Changed(Foundation.NSDictionary e)
        {
            return (Foundation.NSDictionary)e.ValueForKey(new Foundation.NSString("adapterStateChanged"));
        }
    }
}
