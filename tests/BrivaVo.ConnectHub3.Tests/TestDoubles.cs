using System.Net;
using System.Net.Sockets;

// The tests drive real sockets with the senders' one-second timeouts, and the app's shared host:
// run one at a time so that none waits on a thread another holds.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// A printer's port-9500 frame protocol on one loopback address: each frame received is
    /// answered with the frame that reply builds, or with nothing when it gives null.
    /// </summary>
    public sealed class FramePrinter : IDisposable
    {
        private readonly TcpListener _listener;
        public readonly List<(ushort cmd, byte type, byte[] argument)> Received = new();
        // The connections a sender has not closed yet.
        public int Open;

        public FramePrinter(IPAddress address, Func<ushort, byte[], byte[]> reply)
        {
            _listener = new TcpListener(address, 9500);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    Interlocked.Increment(ref Open);
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            using (client)
                            {
                                var stream = client.GetStream();
                                var header = new byte[3];
                                while (await ReadExactly(stream, header))
                                {
                                    int length = (header[1] << 8) | header[2];
                                    var rest = new byte[length + 1];
                                    if (!await ReadExactly(stream, rest)) { return; }
                                    ushort cmd = (ushort)((rest[1] << 8) | rest[2]);
                                    var argument = rest[4..^1];
                                    lock (Received) { Received.Add((cmd, rest[3], argument)); }
                                    var answer = reply(cmd, argument);
                                    if (answer != null) { await stream.WriteAsync(answer); }
                                }
                            }
                        }
                        finally { Interlocked.Decrement(ref Open); }
                    });
                }
            });
        }

        private static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer)
        {
            try { await stream.ReadExactlyAsync(buffer); return true; } catch { return false; }
        }

        /// <summary>
        /// An ACK frame: 0x03, length, 0x00, command, type 0x00, argument, checksum (NOT of the sum).
        /// </summary>
        public static byte[] Ack(ushort cmd, byte[] argument)
        {
            var frame = new byte[argument.Length + 8];
            int length = argument.Length + 4;
            frame[0] = 0x03; frame[1] = (byte)(length >> 8); frame[2] = (byte)length;
            frame[4] = (byte)(cmd >> 8); frame[5] = (byte)cmd;
            argument.CopyTo(frame, 7);
            byte sum = 0;
            for (int i = 0; i < frame.Length - 1; i++) { sum += frame[i]; }
            frame[^1] = (byte)~sum;
            return frame;
        }

        public void Dispose() => _listener.Stop();
    }
}
