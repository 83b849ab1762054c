using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// This class implements the ISender interface to create a sender for JSON UI commands.
    /// UI Command Sender sends one JSON UI command to the printer over TCP and reports its reply.
    /// On the wire, both ways, a message is a 4-byte big-endian length followed by that many
    /// bytes of UTF-8 JSON.
    ///
    /// Request data: {"port": int (default 9510), "command": { JSON UI command }}
    /// Reply data (protcol "ui"): {"result": true, "response": { the printer's JSON reply }}
    ///   when the printer answered, or {"result": false} when it did not or the request was
    ///   invalid. A reply that holds "result": false is still reported as a response, and Send
    ///   returns COMMAND_ERROR for it.
    /// </summary>
    public class UICommandSender : ISender
    {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress?> GetIPAddress;
        private const int DEFAULT_PORT = 9510;
        // Upper bound of a reply, so a broken length field cannot allocate without limit.
        private const int MAX_LENGTH = 16 * 1024 * 1024;

        public UICommandSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress?> ipAddressGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetIPAddress = ipAddressGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            return object.Equals(command.protcol, "ui");
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            IPAddress? ip = this.GetIPAddress(machineid);
            if (ip == null)
            {
                this.ResultProcessSocket(machineid, null);
                return SendResult.OFFLINE;
            }
            int port;
            if (ip.Equals(IPAddress.Any) || !(command.data is JObject data) || !(data["command"] is JObject uiCommand)
                || !int.TryParse(data["port"]?.ToString() ?? DEFAULT_PORT.ToString(), out port) || port < 1 || port > 65535)
            {
                this.ResultProcessSocket(machineid, null);
                return SendResult.COMMAND_ERROR;
            }

            using TcpClient tcp = new TcpClient(ip.AddressFamily);
            try
            {
                // Connection Timeout : 5 sec.
                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                {
                    await tcp.ConnectAsync(ip, port, cts.Token);
                }
            }
            catch (Exception)
            {
                // Refused, unreachable, or timed out.
                this.ResultProcessSocket(machineid, null);
                return SendResult.OFFLINE;
            }

            try
            {
                NetworkStream ns = tcp.GetStream();
                // Set Send/Recv Timeout : 1 sec
                ns.ReadTimeout = 1000;
                ns.WriteTimeout = 1000;

                byte[] body = Encoding.UTF8.GetBytes(uiCommand.ToString(Formatting.None));
                byte[] header = new byte[4];
                BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
                ns.Write(header, 0, header.Length);
                ns.Write(body, 0, body.Length);
                ns.Flush();

                // Read the length, then the JSON. A closed connection throws EndOfStreamException
                // and a silent printer throws IOException after the read timeout.
                ns.ReadExactly(header, 0, header.Length);
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                if (length < 0 || length > MAX_LENGTH)
                {
                    throw new InvalidDataException("Invalid length.");
                }
                byte[] replyBody = new byte[length];
                ns.ReadExactly(replyBody, 0, length);
                JObject response = JObject.Parse(Encoding.UTF8.GetString(replyBody));

                this.ResultProcessSocket(machineid, response);
                // The printer answered, but reported that the command failed.
                if (response["result"]?.Type == JTokenType.Boolean && !response["result"]!.ToObject<bool>())
                {
                    return SendResult.COMMAND_ERROR;
                }
                return SendResult.NO_ERROR;
            }
            catch (Exception)
            {
                // No reply, or a reply that is not a JSON object.
                this.ResultProcessSocket(machineid, null);
                return SendResult.NO_RESPONSE;
            }
        }

        /// <summary>
        /// Report the reply. A null response reports {"result": false}.
        /// </summary>
        private void ResultProcessSocket(string machineid, JObject? response)
        {
            SocketCommand sendAck = new SocketCommand
            {
                protcol = "ui",
                arrivalTime = DateTimeOffset.Now,
                data = response == null
                    ? new JObject { ["result"] = false }
                    : new JObject { ["result"] = true, ["response"] = response }
            };
            this.ProcessSocket(machineid, sendAck);
        }
    }
}
