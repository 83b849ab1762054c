/*
 * Sends one command to a device over TCP port 9500 using a framed binary protocol, and reports the
 * outcome through a callback rather than the return value. Send turns the command's JSON data into
 * a request, gets the device address from the GetIPAddress delegate and connects. It then runs one
 * of three exchanges chosen by the request type: a single command, a fixed-size read, or a command
 * followed by status polling and then either one sized read or a multi-frame stream. BuildCommand,
 * ParsePacket and ReadPacket frame, read and check each packet, and every exchange retries while
 * the device answers that it is locked. On each path the result is wrapped as a remote
 * SocketCommand and passed to ProcessSocket; the returned SendResult only tells apart a bad
 * request or missing address, a connection failure, and a completed exchange.
 */
using Azure.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// 外部コマンドプロトコルでデバイスへ直接通信するクラス
    /// </summary>
    public class RemoteCommandSender : ISender
    {
        /// <summary>
        /// Receives the machine id and a remote SocketCommand carrying the serialized
        /// RemoteCommandResponse; Send calls it for every outcome, success or failure.
        /// </summary>
        readonly Action<string, SocketCommand> ProcessSocket;
        readonly Func<string, IPAddress> GetIPAddress;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="processSocketCommandFunction"></param>
        public RemoteCommandSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress> ipAddressGetFunction)
        {
            // Both delegates are kept for the sender's lifetime and called from Send; GetIPAddress
            // runs once for each request that passes validation.
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
        }

        /// <summary>
        /// このクラスがサポートするコマンドか判別する
        /// </summary>
        /// <param name="machineid"></param>
        /// <param name="command"></param>
        /// <returns></returns>
        public bool IsSupported(string machineid, SocketCommand command)
        {
            // Only the protocol name decides; machineid is ignored, and object.Equals gives false
            // for a null protcol instead of throwing.
            return object.Equals(command.protcol, "remote");
        }

        /// <summary>
        /// 送信メソッド
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        async public Task<SendResult> Send(string machineid, SocketCommand command)
        {
            // Declared before the try so that the finally block can close whichever of them were
            // created.
            TcpClient tcp = null;
            NetworkStream ns = null;
            MemoryStream ms = null;
            // Stays null on the unreadable-data path, which is why that path cannot copy Cmd or
            // Type into its failure report.
            RemoteCommandData request = null;

            // The data must be a JObject that converts to RemoteCommandData; a non-JObject value,
            // or a conversion that yields null, ends here.
            if ((!(command.data is JObject jobject)) || ((request = JsonParser.ToObject<RemoteCommandData>(jobject)) == null))
            {
                // The request is unknown here, so the reported failure carries Cmd 0 and an empty
                // Type.
                RemoteCommandResponse response = new RemoteCommandResponse() { Result = false, Cmd = 0, Type = "" };
                SocketCommand socketCommand = new SocketCommand()
                {
                    protcol = "remote",
                    arrivalTime = DateTimeOffset.Now,
                    data = JsonParser.FromObject<JObject>(response)
                };
                ProcessSocket(machineid, socketCommand);

                return SendResult.COMMAND_ERROR;
            }
            else
            {
                // A Type is needed to pick an exchange and Cmd 0 is refused as a command number,
                // so either gap is reported the same way as unreadable data.
                if ((string.IsNullOrEmpty(request.Type)) || (request.Cmd == 0))
                {
                    RemoteCommandResponse response = new RemoteCommandResponse() { Result = false, Cmd = 0, Type = "" };
                    SocketCommand socketCommand = new SocketCommand()
                    {
                        protcol = "remote",
                        arrivalTime = DateTimeOffset.Now,
                        data = JsonParser.FromObject<JObject>(response)
                    };
                    ProcessSocket(machineid, socketCommand);

                    return SendResult.COMMAND_ERROR;
                }
                else
                {
                    try
                    {
                        // Created before the address check, so the finally block closes it even
                        // when the early return below is taken.
                        tcp = new TcpClient();
                        IPAddress ipAddress = GetIPAddress(machineid);
                        // An all-zero IPv4 address is taken as no known address for the machine;
                        // the failure carries the request's Cmd and Type and returns COMMAND_ERROR
                        // rather than OFFLINE.
                        if (ipAddress.Equals(new IPAddress(new byte[] { 0x00, 0x00, 0x00, 0x00 })))
                        {
                            RemoteCommandResponse response = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                            SocketCommand socketCommand = new SocketCommand()
                            {
                                protcol = "remote",
                                arrivalTime = DateTimeOffset.Now,
                                data = JsonParser.FromObject<JObject>(response)
                            };
                            ProcessSocket(machineid, socketCommand);

                            return SendResult.COMMAND_ERROR;
                        }
                        else
                        {
                            // The device port is fixed at 9500.
                            var result = tcp.BeginConnect(ipAddress, 9500, null, null);
                            // Waits at most 5 s to connect. A connection still pending then gives
                            // "Failed to connect", and closing the client ends it; a refused
                            // connection raises SocketException in EndConnect.
                            bool isSuccess = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

                            if (!isSuccess)
                            {
                                // Caught by the general catch below, so a connect timeout is
                                // reported as OFFLINE.
                                throw new Exception("Failed to connect.");
                            }
                            else
                            {
                                // Completes the connection; a refused connection throws
                                // SocketException here, which is handled below as OFFLINE.
                                tcp.EndConnect(result);
                                ns = tcp.GetStream();
                                // Each Read or Write that waits longer than one second throws
                                // IOException, which the general catch also turns into OFFLINE, so
                                // a silent device ends the whole exchange.
                                ns.ReadTimeout = 1000;
                                ns.WriteTimeout = 1000;

                                // Carries the request's Cmd and Type back; Result stays false
                                // unless an exchange below sets it.
                                RemoteCommandResponse response = new RemoteCommandResponse();
                                response.Cmd = request.Cmd;
                                response.Type = request.Type;

                                // A Type other than REQ, SET or GET matches no case, so the
                                // response goes out with Result false and Send still returns
                                // NO_ERROR.
                                switch (request.Type)
                                {
                                    case "REQ":
                                    case "SET":
                                        {
                                            // Up to 10 attempts, resent only while the device
                                            // reports it is locked, with 100 ms between them; if
                                            // all 10 replies are locked, Result stays false.
                                            for (int repeat = 0; repeat < 10; repeat++)
                                            {
                                                // Type byte 0x00 sends the caller's own argument
                                                // bytes.
                                                byte[] cmdSend = BuildCommand(0x00, request.Cmd, request.Argument);
                                                ns.Write(cmdSend, 0, cmdSend.Length);

                                                ms = ReadPacket(ns);

                                                // GetBuffer may return more bytes than were written,
                                                // so only ms.Length bytes are copied to give
                                                // ParsePacket the exact reply.
                                                byte[] packet = new byte[ms.Length];
                                                Array.Copy(ms.GetBuffer(), packet, packet.Length);
                                                // A bad frame, a bad checksum or a NAK ends the
                                                // attempts at once; this break leaves only the for
                                                // loop, and the break after the loop leaves the
                                                // switch case.
                                                if ((!ParsePacket(packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)) || (ack != true))
                                                {
                                                    response.Result = false;
                                                    break;
                                                }

                                                // A locked reply causes the same frame to be sent
                                                // again after the delay.
                                                if (cmdlock == true)
                                                {
                                                    response.Result = false;
                                                    // await releases the thread during the wait, unlike
                                                    // the blocking connect wait and the stream reads.
                                                    await Task.Delay(100);
                                                    continue;
                                                }

                                                // Success copies the reply's argument bytes into the
                                                // response.
                                                response.Result = true;
                                                response.Argument = new byte[argument.Length];
                                                Array.Copy(argument, 0, response.Argument, 0, argument.Length);
                                                break;
                                            }
                                            break;
                                        }
                                    case "GET":
                                        {
                                            // Commands in this list are read directly with type
                                            // 0x01 and a fixed size; every other GET command takes
                                            // the transmit-then-poll path below.
                                            if (new ushort[] { 0x0001, 0x0002, 0x0003, 0x0005, 0x00ed, 0x00ee, 0x00ef }.Contains(request.Cmd))
                                            {
                                                byte datasize = 0;
                                                // 0x0003 is in the list but has no case here, so it
                                                // reaches default and asks for size 0.
                                                switch (request.Cmd)
                                                {
                                                    case 0x0001:
                                                        {
                                                            datasize = 0x08;
                                                            break;
                                                        }
                                                    case 0x0002:
                                                        {
                                                            datasize = 0x04;
                                                            break;
                                                        }
                                                    case 0x0005:
                                                        {
                                                            datasize = 0x04;
                                                            break;
                                                        }
                                                    case 0x00ed:
                                                        {
                                                            datasize = 0x01;
                                                            break;
                                                        }
                                                    case 0x00ee:
                                                        {
                                                            datasize = 0x02;
                                                            break;
                                                        }
                                                    case 0x00ef:
                                                        {
                                                            datasize = 0x04;
                                                            break;
                                                        }
                                                    default:
                                                        {
                                                            datasize = 0x00;
                                                            break;
                                                        }
                                                }

                                                // Same retry rule as REQ and SET: up to 10 attempts,
                                                // resending only after a locked reply.
                                                for (int repeat = 0; repeat < 10; repeat++)
                                                {
                                                    // The two-byte argument is 0x00 followed by the
                                                    // size, for example {0x00, 0x08} for command 0x0001.
                                                    byte[] cmdSend = BuildCommand(0x01, request.Cmd, new byte[] { 0x00, datasize });
                                                    ns.Write(cmdSend, 0, cmdSend.Length);

                                                    ms = ReadPacket(ns);

                                                    byte[] packet = new byte[ms.Length];
                                                    Array.Copy(ms.GetBuffer(), packet, packet.Length);
                                                    // Result keeps its default of false on a bad frame
                                                    // or a NAK.
                                                    if ((!ParsePacket(packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)) || (ack != true))
                                                    {
                                                        break;
                                                    }

                                                    if (cmdlock == true)
                                                    {
                                                        await Task.Delay(100);
                                                        continue;
                                                    }

                                                    response.Result = true;
                                                    response.Argument = new byte[argument.Length];
                                                    Array.Copy(argument, 0, response.Argument, 0, argument.Length);
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // Set only when the device accepts the command
                                                // without a lock; polling below starts only then.
                                                bool transmit = false;

                                                for (int repeat = 0; repeat < 10; repeat++)
                                                {
                                                    // The first phase sends the command with type 0x00
                                                    // and the caller's argument, as REQ and SET do.
                                                    byte[] cmdSend = BuildCommand(0x00, request.Cmd, request.Argument);
                                                    ns.Write(cmdSend, 0, cmdSend.Length);

                                                    ms = ReadPacket(ns);

                                                    byte[] packet = new byte[ms.Length];
                                                    Array.Copy(ms.GetBuffer(), packet, packet.Length);
                                                    if ((!ParsePacket(packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)) || (ack != true))
                                                    {
                                                        response.Result = false;
                                                        break;
                                                    }

                                                    if (cmdlock == true)
                                                    {
                                                        response.Result = false;
                                                        await Task.Delay(100);
                                                        continue;
                                                    }

                                                    transmit = true;
                                                    break;
                                                }

                                                if (transmit == true)
                                                {
                                                    bool statusok = false;
                                                    byte datasize = 0;
                                                    bool stream = false;

                                                    // Polls status command 0x0001 for 8 bytes up to 100
                                                    // times, waiting 100 ms after each locked or busy
                                                    // reply, so it waits about 10 s plus round trips at
                                                    // most.
                                                    for (int repeat = 0; repeat < 100; repeat++)
                                                    {
                                                        byte[] cmdSend = BuildCommand(0x01, 0x0001, new byte[] { 0x00, 0x08 });
                                                        ns.Write(cmdSend, 0, cmdSend.Length);

                                                        ms = ReadPacket(ns);

                                                        byte[] packet = new byte[ms.Length];
                                                        Array.Copy(ms.GetBuffer(), packet, packet.Length);
                                                        if ((!ParsePacket(packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)) || (ack != true))
                                                        {
                                                            break;
                                                        }

                                                        if (cmdlock == true)
                                                        {
                                                            await Task.Delay(100);
                                                            continue;
                                                        }

                                                        // Bytes 4 to 7 are read below, so a shorter status
                                                        // ends polling.
                                                        if (argument.Length < 0x08)
                                                        {
                                                            break;
                                                        }

                                                        // IsLittle decides which end of bytes 4 to 7 holds
                                                        // the flags and which holds the size: flags at 4 and
                                                        // size at 7 when true, the reverse when false. Bit
                                                        // 0x40 is tested first, so flags of 0x60 still count
                                                        // as busy. Example with IsLittle true: argument[4] =
                                                        // 0x00 and argument[7] = 0x10 give datasize 16,
                                                        // which is later read with command 0x0003 and
                                                        // argument {0x00, 0x10}.
                                                        if (request.IsLittle == true)
                                                        {
                                                            if ((argument[0x04] & 0x40) != 0x00)
                                                            {
                                                                await Task.Delay(100);
                                                                continue;
                                                            }
                                                            else if ((argument[0x04] & 0x20) != 0x00)
                                                            {
                                                                stream = true;
                                                            }
                                                            else
                                                            {
                                                                datasize = argument[0x07];
                                                            }
                                                        }
                                                        else
                                                        {
                                                            if ((argument[0x07] & 0x40) != 0x00)
                                                            {
                                                                await Task.Delay(100);
                                                                continue;
                                                            }
                                                            else if ((argument[0x07] & 0x20) != 0x00)
                                                            {
                                                                stream = true;
                                                            }
                                                            else
                                                            {
                                                                datasize = argument[0x04];
                                                            }
                                                        }

                                                        // Reached only for a ready status, with either
                                                        // stream set or datasize taken from the status.
                                                        statusok = true;
                                                        break;
                                                    }

                                                    // If status polling ran out, got a NAK or got a
                                                    // short status, statusok stays false and Result
                                                    // keeps its default of false.
                                                    if (statusok == true)
                                                    {
                                                        // Bit 0x20 selects stream mode, in which the result
                                                        // is pulled frame by frame until the device sends a
                                                        // frame whose length field is 2 or less.
                                                        if (stream == true)
                                                        {
                                                            bool loop = true;
                                                            bool isstreamend = false;
                                                            // Replaces the last ReadPacket stream and collects
                                                            // the payload of every stream frame in arrival
                                                            // order.
                                                            ms = new MemoryStream();
                                                            do
                                                            {
                                                                // A complete frame with length field 0x0001 and the
                                                                // byte 0x01 after the length; its last byte is the
                                                                // complement of the sum of the first four (0x03 +
                                                                // 0x00 + 0x01 + 0x01 = 0x05, and ~0x05 = 0xFA), so
                                                                // the whole frame sums to 0xFF like BuildCommand's
                                                                // frames.
                                                                byte[] datagetstream = [0x03, 0x00, 0x01, 0x01, 0xfa];
                                                                ns.Write(datagetstream, 0, datagetstream.Length);

                                                                // Collects one reply frame; ReadPacket is not used
                                                                // here because an end frame must be recognized
                                                                // before its bytes are kept.
                                                                MemoryStream tmpstream = new MemoryStream();
                                                                byte[] streamdata = new byte[256];
                                                                int readsize = 0;
                                                                ushort streamlength = 0;
                                                                do
                                                                {
                                                                    // Blocks for up to the one-second ReadTimeout; 0
                                                                    // bytes means the peer closed, which ends this frame
                                                                    // with whatever has arrived.
                                                                    int read = ns.Read(streamdata, 0, streamdata.Length);
                                                                    if (read == 0)
                                                                    {
                                                                        break;
                                                                    }

                                                                    // The frame length comes from bytes 1 and 2 of the
                                                                    // first chunk only.
                                                                    if (streamlength == 0)
                                                                    {
                                                                        streamlength = (ushort)((streamdata[1] << 8) | streamdata[2]);
                                                                    }

                                                                    // A length of 2 or less marks the end of the stream.
                                                                    // That frame's bytes are not kept, so tmpstream
                                                                    // stays empty and the short-buffer branch below only
                                                                    // stops the loop, while isstreamend makes the result
                                                                    // a success.
                                                                    if (streamlength <= 2)
                                                                    {
                                                                        isstreamend = true;
                                                                        loop = false;
                                                                        break;
                                                                    }

                                                                    readsize += read;
                                                                    tmpstream.Write(streamdata, 0, read);
                                                                } while ((ns.DataAvailable == true) || (readsize < streamlength + 4));

                                                                byte[] buffer = new byte[tmpstream.Length];
                                                                Array.Copy(tmpstream.GetBuffer(), buffer, buffer.Length);

                                                                // Five bytes is the least a frame can hold: four
                                                                // header bytes plus the checksum.
                                                                if (buffer.Length >= 5)
                                                                {
                                                                    byte sum = 0x00;
                                                                    foreach (byte one in buffer)
                                                                    {
                                                                        sum += one;
                                                                    }

                                                                    // A kept frame starts with 0x03 and sums to 0xFF,
                                                                    // and its payload is the streamlength - 1 bytes
                                                                    // between the four-byte header and the checksum.
                                                                    // Example: streamlength 0x0011 means 21 bytes in
                                                                    // all, and bytes 4 to 19, 16 of them, are appended.
                                                                    if ((buffer[0] == 0x03) && (sum == 0xff))
                                                                    {
                                                                        ms.Write(buffer, 4, streamlength - 1);
                                                                    }
                                                                    else
                                                                    {
                                                                        // A bad frame stops streaming without isstreamend,
                                                                        // so Result is false and the collected payloads are
                                                                        // dropped.
                                                                        loop = false;
                                                                        break;
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    loop = false;
                                                                    break;
                                                                }
                                                            } while (loop == true);

                                                            // Success needs the end frame; the argument is all
                                                            // payloads joined in arrival order.
                                                            if (isstreamend == true)
                                                            {
                                                                response.Result = true;
                                                                response.Argument = new byte[ms.Length];
                                                                Array.Copy(ms.GetBuffer(), response.Argument, response.Argument.Length);
                                                            }
                                                            else
                                                            {
                                                                response.Result = false;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Without streaming, the result is read with command
                                                            // 0x0003 and the size taken from the status, retried
                                                            // on lock like the other reads.
                                                            for (int repeat = 0; repeat < 10; repeat++)
                                                            {
                                                                byte[] cmdSend = BuildCommand(0x01, 0x0003, new byte[] { 0x00, datasize });
                                                                ns.Write(cmdSend, 0, cmdSend.Length);

                                                                ms = ReadPacket(ns);

                                                                byte[] packet = new byte[ms.Length];
                                                                Array.Copy(ms.GetBuffer(), packet, packet.Length);
                                                                if ((!ParsePacket(packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)) || (ack != true))
                                                                {
                                                                    break;
                                                                }

                                                                if (cmdlock == true)
                                                                {
                                                                    await Task.Delay(100);
                                                                    continue;
                                                                }

                                                                response.Result = true;
                                                                response.Argument = new byte[argument.Length];
                                                                Array.Copy(argument, 0, response.Argument, 0, argument.Length);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                }
                                // Closed here on the normal path, and by the finally below on every
                                // other.
                                tcp.Close();
                                ns.Close();
                                // ms is null only when no read ran, as with a Type that matches no
                                // case.
                                ms?.Close();

                                SocketCommand socketCommand = new SocketCommand()
                                {
                                    protcol = "remote",
                                    arrivalTime = DateTimeOffset.Now,
                                    data = JsonParser.FromObject<JObject>(response)
                                };

                                // The response is reported whatever its Result is.
                                ProcessSocket(machineid, socketCommand);
                            }
                        }
                    }
                    catch (ArgumentNullException)
                    {
                        // ArgumentNullException, SocketException and any other exception from the
                        // try all report failure with the request's Cmd and Type and return
                        // OFFLINE.
                        RemoteCommandResponse response = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                        SocketCommand socketCommand = new SocketCommand()
                        {
                            protcol = "remote",
                            arrivalTime = DateTimeOffset.Now,
                            data = JsonParser.FromObject<JObject>(response)
                        };
                        ProcessSocket(machineid, socketCommand);

                        return SendResult.OFFLINE;
                    }
                    catch (SocketException)
                    {
                        // Raised by EndConnect on a refused connection and by other socket
                        // failures.
                        RemoteCommandResponse response = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                        SocketCommand socketCommand = new SocketCommand()
                        {
                            protcol = "remote",
                            arrivalTime = DateTimeOffset.Now,
                            data = JsonParser.FromObject<JObject>(response)
                        };
                        ProcessSocket(machineid, socketCommand);

                        return SendResult.OFFLINE;
                    }
                    catch (Exception)
                    {
                        // Catches the connect-timeout exception thrown above, IOException from
                        // stream timeouts, and exceptions raised while parsing a reply.
                        RemoteCommandResponse response = new RemoteCommandResponse() { Result = false, Cmd = request.Cmd, Type = request.Type };
                        SocketCommand socketCommand = new SocketCommand()
                        {
                            protcol = "remote",
                            arrivalTime = DateTimeOffset.Now,
                            data = JsonParser.FromObject<JObject>(response)
                        };
                        ProcessSocket(machineid, socketCommand);

                        return SendResult.OFFLINE;
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the returns; on the normal
                        // path these objects were already closed above.
                        if(tcp != null)
                        {
                            tcp.Close();
                        }

                        if(ns != null)
                        {
                            ns.Close();
                        }

                        if(ms != null)
                        {
                            ms.Close();
                        }
                    }
                }
            }
            // Reached only after a completed exchange. NO_ERROR means the device was reached, and
            // whether the command worked is in the Result already reported.
            return SendResult.NO_ERROR;
        }

        /// <summary>
        /// Frames a command as 0x03, a two-byte big-endian length, 0x00, the two-byte command, the
        /// type byte, the argument and a checksum. The checksum is the complement of the byte sum
        /// of all earlier bytes, so the whole frame sums to 0xFF. Example: type 0x01, cmd 0x0010
        /// and argument {0x00, 0x04} give 03 00 06 00 00 10 01 00 04 E1, since the first nine bytes
        /// sum to 0x1E and ~0x1E = 0xE1.
        /// </summary>
        static byte[] BuildCommand(byte type, ushort cmd, byte[] argument)
        {
            // The length field counts everything after the four-byte header: two command bytes,
            // the type, the argument and the checksum.
            ushort commandSize = (ushort)(argument.Length + 4);
            byte[] SendCmd = new byte[commandSize + 4];

            SendCmd[0x00] = 0x03;
            SendCmd[0x01] = (byte)((commandSize & 0xff00) >> 8);
            SendCmd[0x02] = (byte)((commandSize & 0x00ff) >> 0);
            SendCmd[0x03] = 0x00;
            SendCmd[0x04] = (byte)((cmd & 0xff00) >> 8);
            SendCmd[0x05] = (byte)((cmd & 0x00ff) >> 0);
            SendCmd[0x06] = type;
            if (argument.Length >= 1)
            {
                Array.Copy(argument, 0, SendCmd, 0x07, argument.Length);
            }

            byte checksum = 0x00;
            // Sums indexes 0 to commandSize + 2, which is every byte before the checksum slot; the
            // byte sum wraps modulo 256.
            for (int index = 0; index < commandSize + 3; index++)
            {
                checksum += SendCmd[index];
            }

            checksum = (byte)~checksum;

            SendCmd[commandSize + 3] = checksum;

            return SendCmd;
        }

        /// <summary>
        /// Checks a reply frame laid out like BuildCommand's requests, with byte 3 as the
        /// acknowledge flag (0 means ACK) and byte 6 as a status in which 0x02 means locked. It
        /// returns true only when the frame has at least 8 bytes, its length field is at least 4
        /// and all its bytes sum to 0xFF; the out values are filled from the frame even when the
        /// checksum fails.
        /// </summary>
        static bool ParsePacket(byte[] packet, out ushort cmd, out bool ack, out bool cmdlock, out byte[] argument)
        {
            if (packet.Length < 8)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();

                return false;
            }

            // The length field counts the bytes after the four-byte header, so the argument is
            // length - 4 bytes starting at index 7; for example, length 6 gives a two-byte
            // argument at indexes 7 and 8. A length beyond the received bytes makes Array.Copy
            // throw, which Send reports as OFFLINE.
            ushort length = (ushort)((packet[1] << 8) | packet[2]);
            if (length < 4)
            {
                cmd = 0;
                ack = false;
                cmdlock = false;
                argument = Array.Empty<byte>();

                return false;
            }

            ack = (packet[3] == 0);
            cmd = (ushort)((packet[4] << 8) | packet[5]);
            cmdlock = (packet[6] == 0x02);
            argument = new byte[length - 4];
            Array.Copy(packet, 7, argument, 0, length - 4);

            byte sum = 0x00;
            // The sum covers every received byte, checksum included.
            foreach (byte one in packet)
            {
                sum += one;
            }

            return (sum == 0xff);
        }

        /// <summary>
        /// Reads one reply in chunks of up to 256 bytes and returns the raw bytes in a MemoryStream
        /// positioned at its end. The expected size is the length field from bytes 1 and 2 plus 4,
        /// and reading goes on while fewer bytes have arrived or more are already waiting; a read
        /// of 0 bytes, meaning the peer closed, stops early with what has come. Example: a length
        /// field of 0x0006 waits for 10 bytes.
        /// </summary>
        static MemoryStream ReadPacket(NetworkStream ns)
        {
            MemoryStream ms = new MemoryStream();
            byte[] data = new byte[256];
            int readsize = 0;
            ushort packetLength = 0;
            do
            {
                int read = ns.Read(data, 0, data.Length);
                if (read == 0)
                {
                    break;
                }

                ms.Write(data, 0, read);
                // Only the first chunk sets packetLength, because later chunks do not start with a
                // header.
                if (packetLength == 0)
                {
                    packetLength = (ushort)((data[0x01] << 0x08) | data[0x02]);
                }
                readsize += read;
            } while ((ns.DataAvailable == true) || (readsize < packetLength + 4));

            return ms;
        }

        /// <summary>
        /// The request read from the command's JSON data: cmd is the command number, type picks the
        /// exchange in Send, argument holds the bytes sent with REQ, SET and unlisted GET commands,
        /// and isLittle tells the status poll where the flags and size sit.
        /// </summary>
        class RemoteCommandData
        {
            [JsonProperty("cmd")]
            public ushort Cmd { get; set; }

            [JsonProperty("argument")]
            public byte[] Argument { get; set; } = Array.Empty<byte>();

            [JsonProperty("type")]
            public string Type { get; set; } = string.Empty;

            /// <summary>
            /// Defaults to true, which puts the status flags at byte 4 and the size at byte 7.
            /// </summary>
            [JsonProperty("isLittle")]
            public bool IsLittle { get; set; } = true;
        }

        /// <summary>
        /// Result defaults to false, so only a path that got its answer reports success.
        /// </summary>
        class RemoteCommandResponse
        {
            [JsonProperty("cmd")]
            public ushort Cmd { get; set; }

            [JsonProperty("result")]
            public bool Result { get; set; } = false;

            [JsonProperty("type")]
            public string Type { get; set; } = string.Empty;

            /// <summary>
            /// Empty on failure; on success, a copy of the reply's argument or the joined stream
            /// payloads.
            /// </summary>
            [JsonProperty("argument")]
            public byte[] Argument { get; set; } = Array.Empty<byte>();
        }
    }
}
