using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// This class implements the ISender interface to create a sender for USB Device ID.
    /// USB Device ID Sender reads the IEEE 1284 device ID string of the USB printer named by
    /// its symbol (a device path).
    ///   Linux: the usblp driver exposes it as /sys/class/usbmisc/&lt;name&gt;/device/ieee1284_id,
    ///          where &lt;name&gt; is the file name of the device path (lp0 for /dev/usb/lp0).
    ///          A symbol that is itself a readable file ending in "ieee1284_id" is read directly,
    ///          and an "ieee1284_id" file beside the device path is read before sysfs.
    ///   Windows: IOCTL_USBPRINT_GET_1284_ID on the device interface path.
    ///
    /// Request data: none (ignored).
    /// Reply data (protcol "usbdeviceid"):
    ///   {"result": true, "deviceid": "MFG:xxx;MDL:yyy;...", "fields": {"MFG": "xxx", "MDL": "yyy", ...}}
    ///   or {"result": false} when the symbol is empty (COMMAND_ERROR), the device ID cannot be
    ///   read (OFFLINE) or it is empty (NO_RESPONSE).
    /// </summary>
    public class USBDeviceIDSender : ISender
    {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, string> GetSymbol;
        private const string ID_FILE_NAME = "ieee1284_id";
        // CTL_CODE(FILE_DEVICE_UNKNOWN, USBPRINT_IOCTL_INDEX + 13, METHOD_BUFFERED, FILE_ANY_ACCESS)
        private const uint IOCTL_USBPRINT_GET_1284_ID = 0x220034;

        public USBDeviceIDSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, string> symbolGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetSymbol = symbolGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            return object.Equals(command.protcol, "usbdeviceid");
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            string symbol = this.GetSymbol(machineid);
            if (string.IsNullOrEmpty(symbol))
            {
                this.ResultProcessSocket(machineid, null);
                return SendResult.COMMAND_ERROR;
            }

            string deviceId;
            try
            {
                bool isIdFile = symbol.EndsWith(ID_FILE_NAME, StringComparison.OrdinalIgnoreCase);
                if (OperatingSystem.IsWindows() && !isIdFile)
                {
                    deviceId = ReadWindowsDeviceId(symbol);
                }
                else
                {
                    string beside = Path.Combine(Path.GetDirectoryName(symbol.TrimEnd('/')) ?? string.Empty, ID_FILE_NAME);
                    string path = isIdFile
                        ? symbol
                        : File.Exists(beside) ? beside : Path.Combine("/sys/class/usbmisc", Path.GetFileName(symbol.TrimEnd('/')), "device", ID_FILE_NAME);
                    deviceId = await File.ReadAllTextAsync(path, Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // No such device, or no permission.
                this.ResultProcessSocket(machineid, null);
                return SendResult.OFFLINE;
            }

            deviceId = deviceId.Trim('\0', '\r', '\n', ' ');
            if (deviceId.Length == 0)
            {
                this.ResultProcessSocket(machineid, null);
                return SendResult.NO_RESPONSE;
            }
            this.ResultProcessSocket(machineid, deviceId);
            return SendResult.NO_ERROR;
        }

        /// <summary>
        /// Parse "KEY:value;KEY:value;" into {"KEY": "value", ...}. Keys and values are trimmed,
        /// and a later duplicate key wins.
        /// </summary>
        private static JObject ParseDeviceId(string deviceId)
        {
            JObject fields = new JObject();
            foreach (string field in deviceId.Split(';'))
            {
                int colon = field.IndexOf(':');
                if (colon > 0)
                {
                    fields[field.Substring(0, colon).Trim()] = field.Substring(colon + 1).Trim();
                }
            }
            return fields;
        }

        /// <summary>
        /// Read the device ID with IOCTL_USBPRINT_GET_1284_ID. The answer starts with its
        /// length (2 bytes, big endian, counting themselves).
        /// </summary>
        private static string ReadWindowsDeviceId(string devicePath)
        {
            using SafeFileHandle handle = File.OpenHandle(devicePath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
            byte[] buffer = new byte[1024];
            if (!DeviceIoControl(handle, IOCTL_USBPRINT_GET_1284_ID, IntPtr.Zero, 0, buffer, buffer.Length, out int returned, IntPtr.Zero))
            {
                throw new IOException("DeviceIoControl failed.", Marshal.GetLastWin32Error());
            }
            if (returned < 2)
            {
                return string.Empty;
            }
            int length = Math.Clamp((buffer[0] << 8) | buffer[1], 2, returned);
            return Encoding.UTF8.GetString(buffer, 2, length - 2);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize,
            byte[] lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// Report the result. A null deviceId reports {"result": false}.
        /// </summary>
        private void ResultProcessSocket(string machineid, string? deviceId)
        {
            SocketCommand sendAck = new SocketCommand
            {
                protcol = "usbdeviceid",
                arrivalTime = DateTimeOffset.Now,
                data = deviceId == null
                    ? new JObject { ["result"] = false }
                    : new JObject { ["result"] = true, ["deviceid"] = deviceId, ["fields"] = ParseDeviceId(deviceId) }
            };
            this.ProcessSocket(machineid, sendAck);
        }
    }
}
