/*
 * Asks a machine over TCP port 9500 which byte order it uses and reports the answer through the
 * ProcessSocket callback as an "endiancheck" SocketCommand. Send resolves the address, connects
 * with a 5-second limit, then runs a request/reply exchange: BuildCommand frames the request with
 * a trailing checksum, ReadPacket collects the reply bytes and ParsePacket splits the frame and
 * verifies that checksum. A reply flagged as still in progress makes Send wait and ask again, up
 * to 10 times. Bytes 2 and 3 of the 4-byte reply argument decide the result, and each return path
 * posts a notice with a result flag before returning a SendResult.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using System.Net;
using System.Net.Sockets;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// This class implements the ISender interface to create a sender for Endian Check.
    /// Endian Check Sender sends commands by Endian Check.
    /// </summary>
    public class EndianCheckSender : ISender
    {
        /// <summary>
        /// Receives every outcome notice built in Send, keyed by the machine id.
        /// </summary>
        private readonly Action<string, SocketCommand> ProcessSocket;
        /// <summary>
        /// Maps a machine id to its address; a null result makes the ip! call in Send throw, which
        /// ends as OFFLINE.
        /// </summary>
        private readonly Func<string, IPAddress?> GetIPAddress;

        public EndianCheckSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress?> ipAddressGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetIPAddress = ipAddressGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            // Claims a command only when its protcol is exactly "endiancheck"; object.Equals gives
            // false for a null protcol instead of throwing.
            return object.Equals(command.protcol, "endiancheck");
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            // Declared outside the try so finally can close whatever was opened before a failure.
            TcpClient? tcp = null;
            NetworkStream? ns = null;
            MemoryStream? ms = null;

            try
            {
                tcp = new TcpClient();
                IPAddress? ip = this.GetIPAddress(machineid);

                if (ip!.Equals(new IPAddress(new byte[4])))
                {
                    SocketCommand sendAck = new SocketCommand
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject
                        {
                            ["result"] = false
                        }
                    };
                    this.ProcessSocket(machineid, sendAck);
                    return SendResult.COMMAND_ERROR;
                }

                // Connection Timeout : 5 sec.(cannot set OS MAX)
                IAsyncResult ar = tcp.BeginConnect(ip, 9500, null, null);
                // WaitOne returns false if the connect has not finished within 5 seconds.
                bool result = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

                // A connect still pending after the wait fails here, and closing the client ends
                // it.
                if (result == false)
                {
                    throw new Exception("Failed to connect.");
                }
                // EndConnect rethrows a connect failure as SocketException, which the catch below
                // turns into OFFLINE.
                tcp.EndConnect(ar);

                ns = tcp.GetStream();
                // Set Send/Recv Timeout : 1 sec
                ns.ReadTimeout = 1000;
                // With these 1-second limits a silent machine makes Read in ReadPacket throw an
                // IOException, which the general catch reports as OFFLINE.
                ns.WriteTimeout = 1000;

                // Send command (repeat 10 times)
                int repeat = 0;
                // Stays empty unless a final reply carries exactly 4 argument bytes; empty after
                // the loop means no usable answer.
                byte[] receivePacket = Array.Empty<byte>();
                // Only a reply with the sequence flag set loops again; every other reply ends the
                // loop after that pass.
                while (repeat < 10)
                {
                    // Endian check command
                    byte[] cmdPacket = BuildCommand(0x01, 0x0002, new byte[] { 0x00, 0x04 });
                    // The same request frame is resent on every pass.
                    ns.Write(cmdPacket, 0, cmdPacket.Length);

                    // Receive ACK packet
                    ms = ReadPacket(ns);

                    // Parse ACK packet
                    byte[] recvPacket = new byte[ms.Length];
                    // GetBuffer can return a backing array longer than the data written, so only
                    // ms.Length bytes are copied.
                    Array.Copy(ms.GetBuffer(), recvPacket, recvPacket.Length);
                    // A reply counts only when its checksum holds and it is an ack; a failed parse
                    // or a non-ack breaks out with receivePacket still empty.
                    if (ParsePacket(recvPacket, out ushort cmd, out bool ack, out bool seqindicate, out byte[] argument) && ack)
                    {
                        // Sequence flag set: the machine is not finished, so wait 100 ms and
                        // resend on the next pass.
                        if (seqindicate)
                        {
                            // Reception waiting 100ms
                            await Task.Delay(100);
                        }
                        else
                        {
                            // An argument of any other length is dropped, which later reports
                            // NO_RESPONSE.
                            if (argument.Length == 4)
                            {
                                // Get data region
                                receivePacket = new byte[4];
                                Array.Copy(argument, 0, receivePacket, 0, receivePacket.Length);
                            }
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                    // Ten in-progress replies in a row exhaust the loop and also leave
                    // receivePacket empty.
                    repeat++;
                }

                // Didn't get ACK packet.
                if (receivePacket.Length == 0)
                {
                    SocketCommand sendAck = new SocketCommand
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject
                        {
                            ["result"] = false
                        }
                    };
                    this.ProcessSocket(machineid, sendAck);
                    return SendResult.NO_RESPONSE;
                }

                // Same order as the command echo: big endian.
                if (receivePacket[2] == 0x12 && receivePacket[3] == 0x34)
                {
                    SocketCommand sendAck = new SocketCommand
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject
                        {
                            ["result"] = true,
                            ["isLittle"] = false
                        }
                    };
                    // isLittle appears only in successful notices; failure notices carry just
                    // result false.
                    this.ProcessSocket(machineid, sendAck);
                    return SendResult.NO_ERROR;
                }

                // The order of the lower 2 bytes is swapped: little endian.
                if (receivePacket[2] == 0x34 && receivePacket[3] == 0x12)
                {
                    SocketCommand sendAck = new SocketCommand
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject
                        {
                            ["result"] = true,
                            ["isLittle"] = true
                        }
                    };
                    this.ProcessSocket(machineid, sendAck);
                    return SendResult.NO_ERROR;
                }

                // Other ERROR
                {
                    // Any other pair in bytes 2 and 3, such as 0x12 0x12, ends here with result
                    // false and NO_RESPONSE rather than OFFLINE.
                    SocketCommand sendAck = new SocketCommand
                    {
                        protcol = "endiancheck",
                        arrivalTime = DateTimeOffset.Now,
                        data = new JObject
                        {
                            ["result"] = false
                        }
                    };
                    this.ProcessSocket(machineid, sendAck);
                    return SendResult.NO_RESPONSE;
                }
            }
            catch (ArgumentNullException)
            {
                // Same notice and OFFLINE result as the other catches; only the exception type
                // differs.
                SocketCommand sendAck = new SocketCommand
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject
                    {
                        ["result"] = false
                    }
                };
                this.ProcessSocket(machineid, sendAck);
                return SendResult.OFFLINE;
            }
            catch (SocketException)
            {
                SocketCommand sendAck = new SocketCommand
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject
                    {
                        ["result"] = false
                    }
                };
                this.ProcessSocket(machineid, sendAck);
                return SendResult.OFFLINE;
            }
            catch (Exception)
            {
                // Catches the connect timeout thrown above, read and write timeouts, a null
                // address, and malformed replies that make ParsePacket's copy throw.
                SocketCommand sendAck = new SocketCommand
                {
                    protcol = "endiancheck",
                    arrivalTime = DateTimeOffset.Now,
                    data = new JObject
                    {
                        ["result"] = false
                    }
                };
                this.ProcessSocket(machineid, sendAck);
                return SendResult.OFFLINE;
            }
            finally
            {
                // Close streams.
                if (tcp != null)
                {
                    // Runs after every return above, including the early COMMAND_ERROR one, so the
                    // client is closed even when no connect was made.
                    tcp.Close();
                }
                if (ns != null)
                {
                    ns.Close();
                }
                if (ms != null)
                {
                    // Only the MemoryStream from the last loop pass is referenced here.
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Build command
        /// </summary>
        /// <returns>Command</returns>
        /// <param name="type">TYPE</param>
        /// <param name="cmd">COMMAND</param>
        /// <param name="argument">ARGUMENT</param>
        private static byte[] BuildCommand(byte type, ushort cmd, byte[] argument)
        {
            // Length counts byte 3 through the end of the argument (a zero byte, two command
            // bytes, the type byte, the argument); the frame adds the leading 0x03, two length
            // bytes and one checksum byte, hence length + 4.
            ushort length = (ushort)(argument.Length + 4);

            byte[] packet = new byte[length + 4];
            packet[0] = 0x03;
            // Length and command are written high byte first.
            packet[1] = (byte)((length & 0xFF00) >> 8);
            packet[2] = (byte)(length & 0x00FF);
            packet[3] = 0x00;
            packet[4] = (byte)((cmd & 0xFF00) >> 8);
            packet[5] = (byte)(cmd & 0x00FF);
            packet[6] = type;
            // With an empty argument the checksum follows the type byte directly.
            if (argument.Length >= 1)
            {
                Array.Copy(argument, 0, packet, 7, argument.Length);
            }
            byte sum = 0;
            // Example for the request in Send (type 0x01, cmd 0x0002, argument 00 04): length 6,
            // bytes 03 00 06 00 00 02 01 00 04 sum to 0x10, the checksum is ~0x10 = 0xEF, and the
            // frame is 10 bytes.
            for (int i = 0; i < length + 3; i++)
            {
                sum += packet[i];
            }
            // Inverting the wrapped sum makes all frame bytes, checksum included, add up to 0xFF
            // modulo 256, which ParsePacket tests.
            sum = (byte)(~sum);
            packet[(length + 3)] = sum;
            return packet;
        }

        /// <summary>
        /// Read packet
        /// </summary>
        /// <returns>Packet</returns>
        /// <param name="ns">NetworkStream</param>
        private static MemoryStream ReadPacket(NetworkStream ns)
        {
            MemoryStream ms = new MemoryStream();
            // Each Read takes at most 256 bytes, so a longer reply arrives over several passes.
            byte[] data = new byte[256];
            int totalSize = 0;
            ushort resplen = 0;
            // Keeps reading until length + 4 bytes have arrived and nothing more is buffered; a
            // Read that waits past ReadTimeout throws instead of returning.
            do
            {
                // Receive timeout measure
                int size = ns.Read(data, 0, data.Length);
                // Zero bytes means the peer closed the connection; whatever was collected is
                // returned and parsed as it is.
                if (size == 0)
                {
                    break;
                }
                ms.Write(data, 0, size);
                // Size of data to be received next(data excluding checksum)
                if (resplen == 0)
                {
                    // Taken from bytes 1 and 2 of the first chunk only; a length of 8, for
                    // example, means 12 bytes in total.
                    resplen = (ushort)((data[1] << 8) | (data[2]));
                }
                totalSize += size;
            }
            while (ns.DataAvailable || totalSize < resplen + 4);
            // The position is left at the end of the data; Send copies the bytes through GetBuffer
            // instead of reading the stream.
            return ms;
        }

        /// <summary>
        /// Parse packet
        /// </summary>
        /// <returns>True: Success, False: Fail</returns>
        /// <param name="packet">InPut: Packet（byte[]）</param>
        /// <param name="cmd">Output: COMMAND（ushort）</param>
        /// <param name="ack">Output: TYPE（bool）</param>
        /// <param name="cmdlock">Output: SEQ-INDICATE（bool）</param>
        /// <param name="argument">Output: ARGUMENT（byte[]）</param>
        private static bool ParsePacket(byte[] packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)
        {
            // Eight bytes is the smallest frame, seven header bytes plus the checksum; shorter
            // input fails with every output cleared.
            if (packet.Length < 8)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();
                return false;
            }

            ushort length = (ushort)((packet[1] << 8) | packet[2]);
            // A length below 4 would not cover the fixed bytes 3 to 6.
            if (length < 4)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();
                return false;
            }

            ack = (packet[3] == 0x00);
            cmd = (ushort)((packet[4] << 8) | packet[5]);
            // Send resends the request while this flag is true.
            cmdlock = (packet[6] == 0x02);

            // The argument size comes from the length field, not the array size; a frame shorter
            // than length + 3 bytes makes Array.Copy throw, which Send reports as OFFLINE.
            argument = new byte[length - 4];
            Array.Copy(packet, 7, argument, 0, length - 4);
            byte sum = 0;
            // Sums every byte including the checksum; outputs are already filled when this check
            // fails, but Send then ignores them.
            foreach (byte b in packet)
            {
                sum += b;
            }

            return (sum == 0xFF);
        }
    }
}
