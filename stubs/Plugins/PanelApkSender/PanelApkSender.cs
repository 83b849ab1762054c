// Stand-in plug-in: outside code the cloud distributes (the panel APK sender DLL), written here so
// the hub can be run against the printer stand-in (stubs/PrinterStandIn).
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.PanelApkSender
{
    /// <summary>
    /// Sends a panel APK to a printer on TCP 9530. Messages are framed as on 9510 (a 4-byte
    /// big-endian length, then UTF-8 JSON): the hub sends {"type":"panel","size":N}, then N raw
    /// bytes; the printer answers {"status":1,"progress":p} as data arrives and finally
    /// {"status":2} (UPDATE_SUCCESS) or a negative status.
    /// The hub's PanelApkSender (Communications) calls Send by reflection; progress receives every
    /// reply, and always one final one: status 2, the printer's negative status, or one made here
    /// with the hub's codes: -1 bad data, -2 can't connect, -3 send failed, -4 no (final) reply.
    /// </summary>
    public static class PanelApkSender
    {
        public const int PORT = 9530;
        private const int CHUNK_SIZE = 64 * 1024;
        private const int CONNECT_TIMEOUT_MS = 5000;
        // Longest silence of the printer while the APK goes out or is being taken.
        private const int REPLY_TIMEOUT_MS = 30000;

        /// <summary>
        /// data: the command data the hub got, a JObject {"data": base64 of the APK}. True when the
        /// printer answered status 2.
        /// </summary>
        public static async Task<bool> Send(string machineid, IPAddress address, object data, Action<string, JObject> progress)
        {
            byte[] apk;
            try
            {
                apk = Convert.FromBase64String((data as JObject)?["data"]?.ToObject<string>() ?? throw new FormatException());
            }
            catch (Exception)
            {
                return Finish(machineid, progress, -1);
            }
            if (address == null || address.Equals(IPAddress.Any))
            {
                return Finish(machineid, progress, -2);
            }

            using TcpClient tcp = new TcpClient(address.AddressFamily);
            try
            {
                using CancellationTokenSource connectCts = new CancellationTokenSource(CONNECT_TIMEOUT_MS);
                await tcp.ConnectAsync(address, PORT, connectCts.Token);
            }
            catch (Exception)
            {
                return Finish(machineid, progress, -2);
            }
            NetworkStream stream = tcp.GetStream();

            // Replies are read while the APK goes out, so the printer never blocks on its progress
            // messages (and so stops taking data).
            using CancellationTokenSource cts = new CancellationTokenSource();
            Task<int> reader = ReadReplies(machineid, stream, progress, cts.Token);
            try
            {
                await WriteFrame(stream, new JObject { ["type"] = "panel", ["size"] = apk.Length });
                for (int offset = 0; offset < apk.Length && !reader.IsCompleted; offset += CHUNK_SIZE)
                {
                    using CancellationTokenSource writeCts = new CancellationTokenSource(REPLY_TIMEOUT_MS);
                    await stream.WriteAsync(apk.AsMemory(offset, Math.Min(CHUNK_SIZE, apk.Length - offset)), writeCts.Token);
                }
            }
            catch (Exception)
            {
                // The printer may already have given its final answer (and closed).
                if (!reader.IsCompleted)
                {
                    cts.Cancel();
                    await reader;
                    return Finish(machineid, progress, -3);
                }
            }
            int status = await reader;
            return status == 2;
        }

        /// <summary>
        /// Passes each reply to progress until the final one; returns its status. A missing final
        /// reply (silence, closed connection, bad frame) is reported here as -4.
        /// </summary>
        private static async Task<int> ReadReplies(string machineid, NetworkStream stream, Action<string, JObject> progress, CancellationToken cancel)
        {
            try
            {
                byte[] header = new byte[4];
                while (true)
                {
                    using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
                    cts.CancelAfter(REPLY_TIMEOUT_MS);
                    await stream.ReadExactlyAsync(header, cts.Token);
                    int length = BinaryPrimitives.ReadInt32BigEndian(header);
                    if (length <= 0 || length > 1024 * 1024)
                    {
                        break;
                    }
                    byte[] body = new byte[length];
                    await stream.ReadExactlyAsync(body, cts.Token);
                    JObject reply = JObject.Parse(Encoding.UTF8.GetString(body));
                    int status = reply["status"]?.ToObject<int>() ?? 0;
                    progress(machineid, reply);
                    if (status == 2 || status < 0)
                    {
                        return status;
                    }
                }
            }
            catch (Exception) when (!cancel.IsCancellationRequested)
            {
                // Silence, closed connection, or not JSON.
            }
            catch (Exception)
            {
                // Stopped by Send, which reports the failure itself.
                return -3;
            }
            Finish(machineid, progress, -4);
            return -4;
        }

        private static async Task WriteFrame(NetworkStream stream, JObject message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            await stream.WriteAsync(frame);
        }

        private static bool Finish(string machineid, Action<string, JObject> progress, int status)
        {
            progress(machineid, new JObject { ["status"] = status });
            return false;
        }
    }
}
