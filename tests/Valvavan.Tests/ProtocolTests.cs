/*
 * Drives the SDK's commands over a fake BLE link. The link records each outgoing packet and at
 * once feeds back whatever packets the test's Answer delegate returns, so each request and reply
 * can be checked byte by byte without hardware. The tests cover splitting and joining packets
 * longer than twenty bytes, and how a reply's code, status and length become an error code. They
 * also cover what happens when the link is down or drops during a command, and how storage cursors
 * carry the last record number into the next request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Valvavan.Infrastructure;
using Valvavan.SDK;
using Xunit;

namespace Valvavan.Tests
{
    /// <summary> The device protocol's rules, with real commands over a link the test plays the key on. </summary>
    public class ProtocolTests
    {
        /// <summary> Records the packets sent; Answer gives the packets the key sends back to one of them. </summary>
        sealed class ScriptedLink : BleConnectionBase
        {
            /// <summary>
            /// Copies of every packet handed to the link, in send order; tests read it after a
            /// command completes.
            /// </summary>
            public readonly List<byte[]> Sent = new List<byte[]>();
            /// <summary>
            /// The default returns null, so the key sends nothing back.
            /// </summary>
            public Func<byte[], byte[][]> Answer = packet => null;

            public ScriptedLink() : base("test", null)
            {
            }

            public override bool IsBoot => false;
            public override string DeviceId => "test";
            public override string DeviceName => "Valvavan-TEST1";

            public void Connect()
            {
                OnConnectionStateChanged(ConnectionState.Connected);
            }

            public override void Disconnect()
            {
                OnConnectionStateChanged(ConnectionState.Disconnected);
            }

            /// <summary>
            /// Replies are raised on the sending call before the returned task completes, so a
            /// command receives its reply while still inside its own send.
            /// </summary>
            protected override Task SendPacketAsync(byte[] data)
            {
                // The sender may reuse its buffer once the packet is handed over.
                data = data.ToArray();
                lock (Sent)
                    Sent.Add(data);
                // An Answer that throws lets the exception leave SendPacketAsync, which is how the
                // tests fake a failed write.
                foreach (byte[] packet in Answer(data) ?? new byte[0][])
                    OnPacketReceived(packet);
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Returns the ValvavanException code carried by a failed command task. A task that
        /// succeeds fails the assertion, and so does one still running after ten seconds, because
        /// Wait then returns false without throwing.
        /// </summary>
        static ValvavanErrorCode ErrorOf(Task task)
        {
            var ex = Assert.ThrowsAny<AggregateException>(() => task.Wait(10000));
            return Assert.IsType<ValvavanException>(ex.InnerException).ErrorCode;
        }

        /// <summary>
        /// Each int is cut to its low byte, so chars such as 'm' can be passed as well.
        /// </summary>
        static byte[] Bytes(params int[] values)
        {
            return values.Select(x => (byte)x).ToArray();
        }

        [Fact]
        public void LongRequestsAndRepliesTravelInFragmentsOfTwentyBytes()
        {
            var link = new ScriptedLink();
            link.Connect();
            // Only a packet with bit 0x08 set, the last fragment, gets an answer: a 0x12 reply
            // with status 0.
            link.Answer = p => (p[0] & 0x08) != 0 ? new[] { Bytes(0x12, 0) } : null;

            // 40 UTF-8 bytes plus the one command byte make a 41-byte payload. At 18 payload bytes
            // per fragment after the two-byte header, that is 18, 18 and 5, giving packet lengths
            // 20, 20 and 7.
            string text = "a text of forty bytes, sent in 3 packets";
            Assert.True(new HidInputCommand(text).RunAsync(link, true, 5000).Wait(10000));

            Assert.Equal(new[] { 20, 20, 7 }, link.Sent.Select(x => x.Length));
            // The second header byte is the fragment index, counting from zero.
            Assert.Equal(new[] { 0, 1, 2 }, link.Sent.Select(x => (int)x[1]));
            // Apart from bit 0x08, every fragment of one request carries the same first byte.
            Assert.All(link.Sent, x => Assert.Equal(link.Sent[0][0] & 0xF7, x[0] & 0xF7));
            // Only the final fragment sets bit 0x08.
            Assert.Equal(new[] { 0, 0, 8 }, link.Sent.Select(x => x[0] & 0x08));
            // A high nibble of 0xE marks a packet as a fragment.
            Assert.Equal(0xE0, link.Sent[0][0] & 0xF0);
            // Stripping each two-byte header and joining the rest gives back the command code 0x12
            // followed by the text.
            Assert.Equal(Bytes(0x12).Concat(Encoding.UTF8.GetBytes(text)), link.Sent.SelectMany(x => x.Skip(2)));

            // A short request is one raw packet; a reply of three fragments is joined again.
            link.Sent.Clear();
            // The reply is 36 + 9 = 45 bytes, answered as fragments of 18, 18 and 9 with indices
            // 0, 1 and 2; only 0xE9 carries the last-fragment bit.
            var reply = Bytes(0x10, 0, 1, 1, 2, 10, 0, 6, 1, 0, 0, 1, 1, 0, 0, 85, 0xF6, 1,
                0xC4, 0x7F, 0x51, 0x0A, 0x2B, 0x3C, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12)
                .Concat(Encoding.ASCII.GetBytes("VK-000123")).ToArray();
            link.Answer = p => new[] { Bytes(0xE1, 0).Concat(reply.Take(18)).ToArray(),
                Bytes(0xE1, 1).Concat(reply.Skip(18).Take(18)).ToArray(), Bytes(0xE9, 2).Concat(reply.Skip(36)).ToArray() };
            var properties = new GetPropertiesCommand();
            Assert.True(properties.RunAsync(link, true, 5000).Wait(10000));

            // The request is the single byte 0x10, sent bare without a fragment header because it
            // fits in one packet.
            Assert.Equal(new[] { Bytes(0x10) }, link.Sent);
            Assert.Equal(new Version(1, 2, 10), properties.FirmwareVersion);
            Assert.Equal(new Version(6, 1, 0), properties.SoftdeviceVersion);
            Assert.Equal(-10, properties.Temperature);
            Assert.Equal("C4:7F:51:0A:2B:3C", properties.MAC);
            Assert.Equal("0102030405060708", properties.ChipId);
            Assert.Equal("VK-000123", properties.SerialNo);

            // A fragment that skips its index fails the command and drops the link.
            link.Answer = p => new[] { Bytes(0xE2, 0).Concat(reply.Take(18)).ToArray(), Bytes(0xEA, 2, 1) };
            // Index 2 arriving straight after index 0 is what raises the missing-fragment error.
            Assert.Equal(ValvavanErrorCode.MissingDataFragmentInReceivedPacket, ErrorOf(new GetPropertiesCommand().RunAsync(link, true, 5000)));
            Assert.Equal(ConnectionState.Disconnected, link.State);
        }

        [Fact]
        public void TheCodeAndStatusOfAReplyDecideTheResult()
        {
            var link = new ScriptedLink();
            link.Connect();
            // The same command object runs four times, and each run is judged only on the reply it
            // gets.
            var command = new NotificationCommand(NotificationCommand.CommandParam.PlayPatternNow, 1, 1, 1, 1);

            // 0x12 is not the code this command succeeds with below (0x11), so the reply counts as
            // a failure.
            link.Answer = p => new[] { Bytes(0x12, 0) };
            Assert.Equal(ValvavanErrorCode.Failed, ErrorOf(command.RunAsync(link, true, 5000)));
            // The right code with a nonzero status of 1 gives NoData.
            link.Answer = p => new[] { Bytes(0x11, 1) };
            Assert.Equal(ValvavanErrorCode.NoData, ErrorOf(command.RunAsync(link, true, 5000)));
            // The code alone, with no status byte, is too short.
            link.Answer = p => new[] { Bytes(0x11) };
            Assert.Equal(ValvavanErrorCode.WrongResponseLenght, ErrorOf(command.RunAsync(link, true, 5000)));
            // A packet starting with 0xA1 ahead of the reply does not end the wait; the 0x11 with
            // status 0 that follows succeeds.
            link.Answer = p => new[] { Bytes(0xA1, 0xC0), Bytes(0x11, 0) };
            Assert.True(command.RunAsync(link, true, 5000).Wait(10000) && command.IsSuccessfull);
        }

        [Fact]
        public void AKeyThatIsNotConnectedTakesNoCommands()
        {
            var link = new ScriptedLink();
            var device = new BleDevice(link, null);
            Assert.Equal(ValvavanErrorCode.DeviceNotConnected, ErrorOf(new HidInputCommand("x").RunAsync(device)));
            Assert.Equal(ValvavanErrorCode.DeviceNotConnected, ErrorOf(new BleDbStorage(device).GetUsageAsync()));
            // Both refusals come before anything reaches the link.
            Assert.Empty(link.Sent);

            // The device loads its properties on each connect, so the steps below take a link of their own.
            link = new ScriptedLink();
            // A command waiting for its reply fails when the link drops.
            link.Connect();
            // Nothing answers, so the command is still waiting for its reply when the link drops,
            // well inside its 5000 ms timeout.
            var waiting = new HidInputCommand("x").RunAsync(link, true, 5000);
            link.Disconnect();
            Assert.Equal(ValvavanErrorCode.DeviceNotConnected, ErrorOf(waiting));

            // A write on a link that has just closed fails the command and takes the link down.
            link.Connect();
            link.Answer = p => throw new ValvavanException(ValvavanErrorCode.BleConnectionClosed);
            Assert.Equal(ValvavanErrorCode.BleConnectionClosed, ErrorOf(new HidInputCommand("x").RunAsync(link, true, 5000)));
            Assert.Equal(ConnectionState.Disconnected, link.State);
            // So does a write that fails in any other way.
            link.Connect();
            link.Answer = p => throw new InvalidOperationException("write failed");
            // An exception other than ValvavanException comes out as UnknownError.
            Assert.Equal(ValvavanErrorCode.UnknownError, ErrorOf(new HidInputCommand("x").RunAsync(link, true, 5000)));
            Assert.Equal(ConnectionState.Disconnected, link.State);

            // Waiting for a connection ends at its timeout.
            Assert.IsType<TimeoutException>(Assert.ThrowsAny<AggregateException>(() => link.WaitForConnect(false, 100).Wait(10000)).InnerException);
        }

        [Fact]
        public void StorageCursorsGoOnFromTheRecordTheyLastReturned()
        {
            var link = new ScriptedLink();
            link.Connect();
            var requests = new List<byte[]>();
            var replies = new Queue<byte[]>();
            // The 0x10 properties request gets a short reply and is kept out of requests, so the
            // list holds only storage commands. Every other request takes the next queued reply in
            // order.
            link.Answer = p =>
            {
                if (p[0] == 0x10)
                    return new[] { Bytes(0x10, 2) };
                requests.Add(p);
                return new[] { replies.Dequeue() };
            };
            var storage = new BleDbStorage(new BleDevice(link, null));

            // Code 0x25, status 0, then 3, 0 for record 3 and its data byte 0xAA.
            replies.Enqueue(Bytes(0x25, 0, 3, 0, 0xAA));
            var first = storage.GetFirstRecordAsync(34).Result;
            replies.Enqueue(Bytes(0x27, 0, 9, 0).Concat(Encoding.UTF8.GetBytes("Mail")).ToArray());
            // Table 34, field 2, prefix "ma"; the queued reply reports record 9 with the text
            // "Mail".
            var found = storage.LookupFirstStringAsync(34, 2, "ma").Result;
            replies.Enqueue(Bytes(0x26, 0, 5, 0, 0xBB));
            // The record cursor continues from 3, the record GetFirstRecordAsync returned, not
            // from the lookup's 9.
            var next = storage.GetNextRecordAsync().Result;
            replies.Enqueue(Bytes(0x28, 1));
            // The lookup cursor continues from 9; status 1 in the reply yields null.
            var noMore = storage.LookupNextStringAsync().Result;
            replies.Enqueue(Bytes(0x26, 1));
            // The record cursor is now at 5; status 1 means no further record, so the result is
            // null.
            var end = storage.GetNextRecordAsync().Result;

            Assert.Equal((3, "AA"), ((int)first.Item1, Convert.ToHexString(first.Item2)));
            Assert.Equal((9, "Mail"), ((int)found.Item1, found.Item2));
            Assert.Equal((5, "BB"), ((int)next.Item1, Convert.ToHexString(next.Item2)));
            Assert.Null(noMore);
            Assert.Null(end);
            // Each request carries table 34 as 34, 0. The "next" requests add the cursor's last
            // record, and the lookups add field 2 and the prefix bytes.
            Assert.Equal(new[]
            {
                Bytes(0x25, 34, 0),
                Bytes(0x27, 34, 0, 2, 'm', 'a'),
                Bytes(0x26, 34, 0, 3, 0),
                Bytes(0x28, 34, 0, 2, 9, 0, 'm', 'a'),
                Bytes(0x26, 34, 0, 5, 0),
            }, requests);
        }
    }
}
