using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using System.Net;
using System.Net.Sockets;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// This class implements the ISender interface to create a sender for Bulk Data.
    /// Bulk Data Sender sends commands by Bulk Data.
    /// </summary>
    public class BulkDataSender : ISender
    {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress?> GetIPAddress;
        private const int BUFFER_SIZE = 32 * 1024;

        public BulkDataSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress?> ipAddressGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetIPAddress = ipAddressGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            if (!object.Equals(command.protcol, "bulk"))
            {
                return false;
            }
            return true;
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            if (command.data is JObject data)
            {
                // A missing port becomes 0, and a missing data field becomes an empty buffer,
                // which sends no chunks but still reports 100 and success.
                int port = data["port"]?.ToObject<int>() ?? 0;
                string processid = data["id"]?.ToObject<string>() ?? string.Empty;

                TcpClient? tcp = null;
                NetworkStream? ns = null;
                MemoryStream? ms = null;
                int progress = 0;
                try
                {
                    // Invalid base64 throws FormatException here, which is reported as a failed
                    // transfer.
                    byte[] dataBuffer = Convert.FromBase64String(data["data"]?.ToObject<string>() ?? string.Empty);
                    tcp = new TcpClient();
                    IPAddress? ip = this.GetIPAddress(machineid);
                    // Connection Timeout : 10 sec.(cannot set OS MAX)
                    IAsyncResult ar = tcp.BeginConnect(ip!, port, null, null);
                    bool result = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10));

                    // A connect still pending after the wait fails here, and closing the client
                    // ends it. EndConnect throws on a refused connection.
                    if (result == false)
                    {
                        throw new Exception("Failed to connect.");
                    }
                    tcp.EndConnect(ar);

                    // Send progress 0
                    this.ProgressProcessSocket(machineid, processid, progress);

                    ns = tcp.GetStream();
                    // Set Send/Recv Timeout : 10 sec
                    ns.ReadTimeout = 10000;
                    ns.WriteTimeout = 10000;

                    // This is the number of 32 KiB chunks minus one. For example, 70000 bytes
                    // gives (69999 / 32768) = 2, so i runs 0 to 2 and the last chunk holds 4464
                    // bytes.
                    for (int i = 0; i <= (dataBuffer.Length - 1) / BUFFER_SIZE; i++)
                    {
                        progress = 0;

                        byte[] buffer;

                        // If the end of sending is in the middle
                        if ((i + 1) * BUFFER_SIZE <= dataBuffer.Length)
                        {
                            buffer = new byte[BUFFER_SIZE];
                            Array.Copy(dataBuffer, i * BUFFER_SIZE, buffer, 0, BUFFER_SIZE);
                        }
                        // Last of sending
                        else
                        {
                            buffer = new byte[dataBuffer.Length - (i * BUFFER_SIZE)];
                            Array.Copy(dataBuffer, i * BUFFER_SIZE, buffer, 0, dataBuffer.Length - (i * BUFFER_SIZE));
                        }
                        await ns.WriteAsync(buffer, 0, buffer.Length);
                        await ns.FlushAsync();

                        // Send progress (Sent)/(all)
                        progress = 100 * (i + 1) / ((dataBuffer.Length - 1) / BUFFER_SIZE + 1) /* (send length)/(data length) */;
                        this.ProgressProcessSocket(machineid, processid, progress);
                    }

                    // Send progress (Sent)/(all)
                    progress = 100;
                    this.ProgressProcessSocket(machineid, processid, progress);

                    // Send result OK
                    this.ResultProcessSocket(machineid, processid, true);

                    return SendResult.NO_ERROR;
                }
                catch (SocketException)
                {
                    this.ResultProcessSocket(machineid, processid, false);
                    return SendResult.OFFLINE;
                }
                catch (Exception)
                {
                    this.ResultProcessSocket(machineid, processid, false);
                    return SendResult.OFFLINE;
                }
                finally
                {
                    // Close streams.
                    if (tcp != null)
                    {
                        // Closing the client also disposes its stream, so the ns.Close call that
                        // follows operates on an already closed stream.
                        tcp.Close();
                    }
                    if (ns != null)
                    {
                        ns.Close();
                    }
                    if (ms != null)
                    {
                        ms.Close();
                    }
                }
            }
            else
            {
                // Send result NG.
                this.ResultProcessSocket(machineid, string.Empty, false);
                // Without a JObject there is no process ID, so the failure is reported with an
                // empty ID.
                return SendResult.NO_RESPONSE;
            }
        }

        /// <summary>
        /// Send bulk progress
        /// </summary>
        /// <param name="machineid">Machine symbol to send</param>
        /// <param name="processid">Message id to identify bulk transmission start/Progress/End</param>
        /// <param name="progress">Progress</param>
        private void ProgressProcessSocket(string machineid, string processid, int progress)
        {
            SocketCommand result = new SocketCommand
            {
                protcol = "bulk",
                data = new JObject
                {
                    { "type", "progress" },
                    { "parameter", progress },
                    { "processid", processid }
                },
            };
            this.ProcessSocket(machineid, result);
        }

        /// <summary>
        /// Send bulk result
        /// Always called after sending ProgressProcessSocket of 100%
        /// To notify the end of transmission as a success or failure
        /// </summary>
        /// <param name="machineid">Machine symbol to send</param>
        /// <param name="processid">Message id to identify bulk transmission start/Progress/End</param>
        /// <param name="result">End result</param>
        private void ResultProcessSocket(string machineid, string processid, bool result)
        {
            SocketCommand socketCommand = new SocketCommand
            {
                protcol = "bulk",
                data = new JObject
                {
                    { "type", "result" },
                    { "parameter", result },
                    { "processid", processid }
                },
            };
            this.ProcessSocket(machineid, socketCommand);
        }
    }
}
