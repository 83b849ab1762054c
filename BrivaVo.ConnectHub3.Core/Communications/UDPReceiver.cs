using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// UDP Receiver listens on UDP port 9500 (all IPv4 addresses) for notifications from the
    /// printers, from the moment it is constructed. Each datagram is passed on for the machine
    /// whose address sent it; a datagram from an unknown address (empty machine ID) is dropped.
    ///
    /// Passed on as SocketCommand (protcol "udp"), data:
    ///   the datagram itself when it is a JSON object (UTF-8), otherwise {"data": base64 of it}.
    /// If the port cannot be bound (already in use), this is logged and nothing is received.
    /// </summary>
    public class UDPReceiver : IDisposable
    {
        public const int PORT = 9500;
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<IPAddress, string> GetMachineid;
        private readonly UdpClient? udp;
        private volatile bool disposed;

        public UDPReceiver(Action<string, SocketCommand> processSocketCommandFunction, Func<IPAddress, string> machineidGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetMachineid = machineidGetFunction;
            try
            {
                this.udp = new UdpClient(new IPEndPoint(IPAddress.Any, PORT));
            }
            catch (SocketException ex)
            {
                Log.logger.Error(ex, $"UDPReceiver: cannot listen on UDP port {PORT}.");
                return;
            }
            _ = Task.Run(this.ReceiveLoop);
        }

        /// <summary>
        /// Receive datagrams until disposed.
        /// </summary>
        private async Task ReceiveLoop()
        {
            while (!this.disposed)
            {
                UdpReceiveResult received;
                try
                {
                    received = await this.udp!.ReceiveAsync();
                }
                catch (Exception) when (!this.disposed)
                {
                    // e.g. ICMP port unreachable reported on Windows (WSAECONNRESET). Keep listening,
                    // with a short pause so a lasting error cannot spin.
                    await Task.Delay(10);
                    continue;
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    string machineid = this.GetMachineid(received.RemoteEndPoint.Address);
                    if (string.IsNullOrEmpty(machineid))
                    {
                        continue;
                    }
                    SocketCommand command = new SocketCommand
                    {
                        protcol = "udp",
                        arrivalTime = DateTimeOffset.Now,
                        data = ParseDatagram(received.Buffer)
                    };
                    this.ProcessSocket(machineid, command);
                }
                catch (Exception ex)
                {
                    // A failing handler must not stop the receiver.
                    Log.logger.Error(ex, "UDPReceiver: failed to process a datagram.");
                }
            }
        }

        /// <summary>
        /// The datagram as a JSON object, or {"data": base64} when it is not one.
        /// </summary>
        private static JObject ParseDatagram(byte[] datagram)
        {
            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(datagram));
            }
            catch (JsonException)
            {
                return new JObject { ["data"] = Convert.ToBase64String(datagram) };
            }
        }

        public void Dispose()
        {
            this.disposed = true;
            this.udp?.Dispose();
        }
    }
}
