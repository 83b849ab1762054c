// Stand-in plug-in: outside code the cloud distributes (the USB printer search DLL), written here
// so the hub can be run against the printer stand-in (stubs/PrinterStandIn).
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace BrivaVo.USBPrinterSearch
{
    /// <summary>
    /// A USB printer. DLLManager reads these properties by reflection; the strings are never null,
    /// and Machineid is empty when no printer was found. SymbolicName is the printer's port string
    /// (its device path), which the hub's USB senders open.
    /// </summary>
    public class PrinterInfo
    {
        public string Machineid { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string DllName { get; set; } = string.Empty;
        public string SymbolicName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Finds USB printers. A device is a folder, directly under one of the folders listed in the
    /// setting CONNECTHUB_USB_DEVICES (separated like PATH; default /sys/class/usbmisc), that has a
    /// "driver" file (the driver's name, one line) and an "lp" entry (the device path, for the
    /// printer stand-in a link to its pseudo-terminal). The printer is asked {"type":"identify"}
    /// over "lp", framed as on TCP 9510 (both ways a 4-byte big-endian length, then UTF-8 JSON).
    /// </summary>
    public static class USBPrinterSearcher
    {
        public const string DEVICES_SETTING = "CONNECTHUB_USB_DEVICES";
        public const string DEFAULT_DEVICES = "/sys/class/usbmisc";
        private const int TIMEOUT_MS = 2000;

        /// <summary>
        /// The driver names of the devices, each once.
        /// </summary>
        public static List<string> GetDriverList()
        {
            return GetDevices().Select(device => device.Driver).Distinct().ToList();
        }

        /// <summary>
        /// The printer of the first device with that driver (a PrinterInfo, as object). When there
        /// is none, or it does not answer, the PrinterInfo has an empty Machineid.
        /// </summary>
        public static async Task<object> SearchPrinterInfo(string driverName)
        {
            foreach (var device in GetDevices().Where(device => device.Driver == driverName?.Trim()))
            {
                JsonObject? reply = await Task.Run(() => Identify(device.Lp));
                string machineid = reply?["machineid"]?.ToString() ?? string.Empty;
                if (reply?["result"]?.GetValue<bool>() == true && machineid.Length > 0)
                {
                    return new PrinterInfo
                    {
                        Machineid = machineid,
                        Version = reply["version"]?.ToString() ?? string.Empty,
                        DllName = reply["dllname"]?.ToString() ?? string.Empty,
                        SymbolicName = device.Lp,
                    };
                }
            }
            return new PrinterInfo();
        }

        private static List<(string Driver, string Lp)> GetDevices()
        {
            string setting = Environment.GetEnvironmentVariable(DEVICES_SETTING) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(setting))
            {
                setting = DEFAULT_DEVICES;
            }
            List<(string Driver, string Lp)> devices = new List<(string, string)>();
            foreach (string root in setting.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                try
                {
                    foreach (string folder in Directory.GetDirectories(root).Order(StringComparer.Ordinal))
                    {
                        string driverFile = Path.Combine(folder, "driver");
                        if (File.Exists(driverFile))
                        {
                            string driver = File.ReadAllText(driverFile).Trim();
                            if (driver.Length > 0)
                            {
                                devices.Add((driver, Path.Combine(folder, "lp")));
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Missing or unreadable folder: no devices there.
                }
            }
            return devices;
        }

        /// <summary>
        /// The identify exchange over the device path; null when it fails or times out.
        /// </summary>
        private static JsonObject? Identify(string lp)
        {
            try
            {
                using FileStream stream = new FileStream(lp, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
                byte[] body = Encoding.UTF8.GetBytes("{\"type\":\"identify\"}");
                byte[] frame = new byte[4 + body.Length];
                BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
                body.CopyTo(frame, 4);
                stream.Write(frame, 0, frame.Length);

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(TIMEOUT_MS);
                byte[] header = ReadExactly(stream, 4, deadline);
                int length = BinaryPrimitives.ReadInt32BigEndian(header);
                if (length <= 0 || length > 1024 * 1024)
                {
                    return null;
                }
                return JsonNode.Parse(ReadExactly(stream, length, deadline)) as JsonObject;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads count bytes before the deadline, or throws. On Unix it waits with poll() and reads
        /// only what is there, so no read stays blocked on the device after a timeout.
        /// </summary>
        private static byte[] ReadExactly(FileStream stream, int count, DateTime deadline)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int wait = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
                if (wait <= 0)
                {
                    throw new TimeoutException();
                }
                int read;
                if (OperatingSystem.IsWindows())
                {
                    Task<int> task = stream.ReadAsync(buffer, done, count - done);
                    if (!task.Wait(wait))
                    {
                        throw new TimeoutException();
                    }
                    read = task.Result;
                }
                else
                {
                    PollFd fd = new PollFd { fd = (int)stream.SafeFileHandle.DangerousGetHandle(), events = POLLIN };
                    if (poll(ref fd, 1, wait) <= 0)
                    {
                        throw new TimeoutException();
                    }
                    read = stream.Read(buffer, done, count - done);
                }
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += read;
            }
            return buffer;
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
    }
}
