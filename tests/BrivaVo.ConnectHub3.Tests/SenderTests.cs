/*
 * Tests the senders that talk to a printer over its frame protocol. Each test runs against a
 * FramePrinter on its own loopback address, so no two tests share a listener. A captured local
 * (mode, corrupt) switches the printer's reply function between sends. Each test then checks both
 * the SendResult and the SocketCommand that the sender passes to its reply callback.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Communications;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class SenderTests
    {
        [Fact]
        public async Task RemoteCommandSenderSendsAFrameAndReportsTheAckArgument()
        {
            var address = IPAddress.Parse("127.0.0.21");
            string mode = "ack";
            using var printer = new FramePrinter(address, (cmd, argument) =>
            {
                var frame = FramePrinter.Ack(cmd, new byte[] { 0xAB, 0xCD });
                // In NAK mode only the read 0x0001 is altered: the byte after the length becomes
                // 0x01, and the checksum is lowered by one so the frame still checks. With byte
                // sum s raised to s+1, ~(s+1) equals ~s-1 modulo 256.
                if (mode == "nak" && cmd == 0x0001) { frame[3] = 0x01; frame[^1]--; }
                // A null reply makes FramePrinter write nothing, so the sender is left waiting on
                // an open connection.
                return mode == "silent" ? null : frame;
            });
            var replies = new List<SocketCommand>();
            // The second lambda maps any machine id to this printer's address, so "M1" reaches the
            // listener above.
            var sender = new RemoteCommandSender((id, c) => replies.Add(c), id => address);

            // The argument travels as base64 in the JSON, and the printer is expected to receive
            // the decoded bytes 1, 2, 3.
            var command = new SocketCommand { protcol = "remote", data = new JObject { ["cmd"] = 0x0102, ["type"] = "SET", ["argument"] = Convert.ToBase64String(new byte[] { 1, 2, 3 }) } };
            Assert.Equal(SendResult.OK, await sender.Send("M1", command));

            Assert.Equal((ushort)0x0102, printer.Received.Single().cmd);
            Assert.Equal(new byte[] { 1, 2, 3 }, printer.Received.Single().argument);
            // The ACK's argument comes back in the reply as base64, and ToObject<byte[]> decodes
            // it to compare the bytes.
            var data = (JObject)replies.Single().data;
            Assert.True(data["result"].Value<bool>());
            Assert.Equal(new byte[] { 0xAB, 0xCD }, data["argument"].ToObject<byte[]>());

            // A GET whose read (0x0001) is answered with a NAK fails, whether read directly or as
            // the status of a two-phase GET.
            mode = "nak";
            // Only 0x0001 is answered with a NAK, so a failing 0x0101 shows that the sender's
            // two-phase GET issues a 0x0001 read.
            foreach (int cmd in new[] { 0x0001, 0x0101 })
            {
                replies.Clear();
                await sender.Send("M1", new SocketCommand { protcol = "remote", data = new JObject { ["cmd"] = cmd, ["type"] = "GET" } });
                Assert.False(((JObject)replies.Single().data)["result"].Value<bool>());
            }
            // A printer that stops answering: offline, and the connection is closed.
            mode = "silent";
            Assert.Equal(SendResult.OFFLINE, await sender.Send("M1", command));
            // The printer's Open count falls only when its read fails after the sender closes. The
            // loop polls for at most 20 × 100 ms.
            for (int i = 0; i < 20 && printer.Open > 0; i++) { await Task.Delay(100); }
            Assert.Equal(0, printer.Open);

            // No printer at the address: offline, and the request is echoed with result false.
            replies.Clear();
            var offline = new RemoteCommandSender((id, c) => replies.Add(c), id => IPAddress.Parse("127.0.0.22"));
            Assert.Equal(SendResult.OFFLINE, await offline.Send("M1", command));
            Assert.False(((JObject)replies.Single().data)["result"].Value<bool>());
            // A request without a type is refused before anything is sent.
            Assert.Equal(SendResult.COMMAND_ERROR, await sender.Send("M1", new SocketCommand { protcol = "remote", data = new JObject { ["cmd"] = 1 } }));
        }

        /// <summary>
        /// A 0x0002 request of type 0x01 is expected, and an ACK carrying these four bytes must
        /// read as little-endian.
        /// </summary>
        [Fact]
        public async Task EndianCheckReadsTheByteOrderAndRefusesABadChecksum()
        {
            var address = IPAddress.Parse("127.0.0.23");
            bool corrupt = false;
            using var printer = new FramePrinter(address, (cmd, argument) =>
            {
                var frame = FramePrinter.Ack(cmd, new byte[] { 0x00, 0x00, 0x34, 0x12 });
                // Raising only the checksum byte makes the frame fail its check, with everything
                // else unchanged.
                if (corrupt) { frame[^1]++; }
                return frame;
            });
            var replies = new List<SocketCommand>();
            var sender = new EndianCheckSender((id, c) => replies.Add(c), id => address);
            var command = new SocketCommand { protcol = "endiancheck" };

            Assert.Equal(SendResult.OK, await sender.Send("M1", command));
            Assert.Equal((ushort)0x0002, printer.Received[0].cmd);
            Assert.Equal((byte)0x01, printer.Received[0].type);
            Assert.True(((JObject)replies[0].data)["isLittle"].Value<bool>());
            for (int i = 0; i < 20 && printer.Open > 0; i++) { await Task.Delay(100); }
            Assert.Equal(0, printer.Open);

            corrupt = true;
            // The second send adds a second reply, so replies[1] is the one for the corrupt frame.
            Assert.Equal(SendResult.NO_RESPONSE, await sender.Send("M1", command));
            Assert.False(((JObject)replies[1].data)["result"].Value<bool>());
        }

        /// <summary>
        /// A 200 ms printer shows that the queue holds each command for a machine until the
        /// previous one is answered.
        /// </summary>
        [Fact]
        public async Task SendingQueueSendsOneCommandAtATimeForAMachine()
        {
            var address = IPAddress.Parse("127.0.0.24");
            var arrivals = new ConcurrentQueue<long>();
            var clock = Stopwatch.StartNew();
            using var printer = new FramePrinter(address, (cmd, argument) =>
            {
                arrivals.Enqueue(clock.ElapsedMilliseconds);
                // The sleep blocks this connection's handler, which delays the ACK by 200 ms.
                Thread.Sleep(200);       // a slow printer
                return FramePrinter.Ack(cmd, Array.Empty<byte>());
            });
            var replies = new ConcurrentQueue<SocketCommand>();
            var results = new ConcurrentQueue<SendResult>();
            var queue = new SendingQueue((id, c) => replies.Enqueue(c), id => address, id => string.Empty, (id, r) => results.Enqueue(r), () => null);
            // The returned delegate adds to M1's queue and reports whether the command was
            // accepted.
            var enqueue = queue.GetEnqueueFunction("M1");

            for (int i = 1; i <= 3; i++)
            {
                Assert.True(enqueue(new SocketCommand { protcol = "remote", data = new JObject { ["cmd"] = i, ["type"] = "REQ" } }));
            }
            // Waits up to 100 × 50 ms = 5 s for all three results.
            for (int i = 0; i < 100 && results.Count < 3; i++) { await Task.Delay(50); }

            Assert.Equal(new[] { SendResult.OK, SendResult.OK, SendResult.OK }, results);
            // Arrival times come from one stopwatch, so their differences are the gaps between
            // sends. The 240 ms bound leaves 10 ms of slack on the expected 250.
            var times = arrivals.ToArray();
            // Each command waits for the previous reply (200 ms) and the 50 ms pause after it.
            Assert.True(times[1] - times[0] >= 240 && times[2] - times[1] >= 240, string.Join(",", times));
        }
    }
}
