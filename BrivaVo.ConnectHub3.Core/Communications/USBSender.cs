using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using System.Runtime.InteropServices;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// This class implements the ISender interface to create a sender for USB.
    /// USB Sender writes bytes to a USB printer and reads back what it answers. The printer is
    /// addressed by its symbol, a device path (/dev/usb/lp0 on Linux, a device interface path
    /// on Windows), which is opened as a file.
    ///
    /// Request data: {"data": base64 bytes to write (may be empty),
    ///                "readlength": max bytes to read back (default 4096, 0 = write only),
    ///                "timeout": ms (default 3000)}
    /// Reply data (protcol "usb"): {"result": true, "data": base64 of the bytes read}, or
    ///   {"result": false} when the symbol or request is invalid, the device cannot be opened or
    ///   written, or nothing was read when something was expected.
    /// Reading stops at readlength bytes, at the end of data, at the timeout, or when the
    /// device has been silent for 200 ms after its first bytes.
    /// </summary>
    public class USBSender : ISender
    {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, string> GetSymbol;
        private static readonly TimeSpan IDLE_TIMEOUT = TimeSpan.FromMilliseconds(200);

        public USBSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, string> symbolGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetSymbol = symbolGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            return object.Equals(command.protcol, "usb");
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            string symbol = this.GetSymbol(machineid);
            byte[] writeData;
            int readLength;
            int timeout;
            try
            {
                JObject data = (JObject)command.data!;
                writeData = Convert.FromBase64String(data["data"]?.ToObject<string>() ?? string.Empty);
                readLength = data["readlength"]?.ToObject<int>() ?? 4096;
                timeout = data["timeout"]?.ToObject<int>() ?? 3000;
                if (string.IsNullOrEmpty(symbol) || readLength < 0 || timeout <= 0)
                {
                    throw new ArgumentException("Invalid request.");
                }
            }
            catch (Exception)
            {
                this.ResultProcessSocket(machineid, null);
                return SendResult.COMMAND_ERROR;
            }

            FileStream stream;
            try
            {
                // bufferSize 0: no buffering, every read and write goes to the device.
                stream = new FileStream(symbol, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0, FileOptions.Asynchronous);
            }
            catch (Exception)
            {
                // Not connected, or no permission.
                this.ResultProcessSocket(machineid, null);
                return SendResult.OFFLINE;
            }

            using (stream)
            {
                DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
                try
                {
                    if (writeData.Length > 0)
                    {
                        using CancellationTokenSource cts = new CancellationTokenSource(timeout);
                        Task write = stream.WriteAsync(writeData, 0, writeData.Length, cts.Token);
                        // A write the device never takes is abandoned (it cannot be cancelled on Unix).
                        if (await Task.WhenAny(write, Task.Delay(timeout)) != write)
                        {
                            _ = write.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                            this.ResultProcessSocket(machineid, null);
                            return SendResult.NO_RESPONSE;
                        }
                        await write;
                    }

                    MemoryStream received = new MemoryStream();
                    byte[] buffer = new byte[Math.Max(readLength, 1)];
                    while (received.Length < readLength)
                    {
                        TimeSpan wait = deadline - DateTime.Now;
                        if (received.Length > 0 && wait > IDLE_TIMEOUT)
                        {
                            wait = IDLE_TIMEOUT;
                        }
                        int size = wait > TimeSpan.Zero ? await ReadWithin(stream, buffer, readLength - (int)received.Length, wait) : 0;
                        if (size <= 0)
                        {
                            break;
                        }
                        received.Write(buffer, 0, size);
                    }

                    if (readLength > 0 && received.Length == 0)
                    {
                        this.ResultProcessSocket(machineid, null);
                        return SendResult.NO_RESPONSE;
                    }
                    this.ResultProcessSocket(machineid, received.ToArray());
                    return SendResult.NO_ERROR;
                }
                catch (Exception)
                {
                    // The device went away or failed the transfer.
                    this.ResultProcessSocket(machineid, null);
                    return SendResult.OFFLINE;
                }
            }
        }

        /// <summary>
        /// Read up to count bytes if the device answers within wait.
        /// </summary>
        /// <returns>Bytes read, 0 at the end of data, -1 when the wait ended first.</returns>
        private static async Task<int> ReadWithin(FileStream stream, byte[] buffer, int count, TimeSpan wait)
        {
            if (!OperatingSystem.IsWindows())
            {
                // Wait with poll() and read only when data is there, so no read is left blocked on
                // the device after a timeout, where it would swallow the answer to a later command.
                PollFd fd = new PollFd { fd = (int)stream.SafeFileHandle.DangerousGetHandle(), events = POLLIN };
                if (poll(ref fd, 1, (int)Math.Ceiling(wait.TotalMilliseconds)) <= 0)
                {
                    return -1;
                }
                return await stream.ReadAsync(buffer, 0, count);
            }

            // Windows: an overlapped read that is cancelled (CancelIoEx) when the wait ends.
            using CancellationTokenSource cts = new CancellationTokenSource(wait);
            try
            {
                return await stream.ReadAsync(buffer, 0, count, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return -1;
            }
        }

        private const short POLLIN = 0x0001;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int poll(ref PollFd fds, nuint nfds, int timeout);

        /// <summary>
        /// Report the result. A null data reports {"result": false}.
        /// </summary>
        private void ResultProcessSocket(string machineid, byte[]? received)
        {
            SocketCommand sendAck = new SocketCommand
            {
                protcol = "usb",
                arrivalTime = DateTimeOffset.Now,
                data = received == null
                    ? new JObject { ["result"] = false }
                    : new JObject { ["result"] = true, ["data"] = Convert.ToBase64String(received) }
            };
            this.ProcessSocket(machineid, sendAck);
        }
    }
}
