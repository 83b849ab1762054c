// Stand-in for the printers (devices that can't be had here): the USB printer, a pseudo-terminal in
// raw mode whose slave the hub opens as the device (through the "lp" symlink), with its folder of
// files in place of the usbmisc sysfs entry. Over it, the 9510 framing: 4-byte BE length + JSON.

using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace PrinterStandIn;

public static class UsbPrinter
{
    private const int O_RDWR = 0x2;
    private const int O_NOCTTY = 0x100;
    private const int TCSANOW = 0;
    private const int TCIFLUSH = 0;
    private const short POLLIN = 0x1;

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd
    {
        public int fd;
        public short events;
        public short revents;
    }

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    // struct termios is 60 bytes on Linux; a larger buffer is passed as the opaque struct.
    [DllImport("libc", SetLastError = true)] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc", SetLastError = true)] private static extern int tcflush(int fd, int queue);
    [DllImport("libc", SetLastError = true)] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, nuint count, int timeout);

    // Opens the pseudo-terminal, makes <data>/usb/<machineid>/ (lp, ieee1284_id, driver, info.json)
    // and answers the framed JSON commands on a background thread.
    public static void Start(Store store, Printer p)
    {
        int master = Check(posix_openpt(O_RDWR | O_NOCTTY), "posix_openpt");
        Check(grantpt(master), "grantpt");
        Check(unlockpt(master), "unlockpt");
        string slaveName = Marshal.PtrToStringAnsi(ptsname(master)) ?? throw new Exception("ptsname failed");
        // Kept open for good: with no slave open, reads on the master fail (EIO), and the raw
        // settings last only while the slave is open somewhere.
        int slave = Check(open(slaveName, O_RDWR | O_NOCTTY), "open " + slaveName);
        byte[] termios = new byte[256];
        Check(tcgetattr(slave, termios), "tcgetattr");
        cfmakeraw(termios);
        Check(tcsetattr(slave, TCSANOW, termios), "tcsetattr");

        string folder = Path.Combine(store.Folder, "usb", p.MachineId);
        Directory.CreateDirectory(folder);
        string lp = Path.Combine(folder, "lp");
        File.Delete(lp);
        File.CreateSymbolicLink(lp, slaveName);
        File.WriteAllText(Path.Combine(folder, "ieee1284_id"), $"MFG:StandIn;MDL:{p.Parameters["model"]};CMD:JSON;SN:{p.Parameters["serial"]};");
        File.WriteAllText(Path.Combine(folder, "driver"), (string?)p.Data["driver"] ?? "");
        File.WriteAllText(Path.Combine(folder, "info.json"), p.Identity().ToString(Formatting.Indented));
        new Thread(() => Serve(store, p, master, slave)) { IsBackground = true, Name = "usb " + p.MachineId }.Start();
        Log.Write(p.MachineId, $"usb {lp} -> {slaveName}");
    }

    private static void Serve(Store store, Printer p, int master, int slave)
    {
        List<byte> received = new List<byte>();
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            PollFd fd = new PollFd { fd = master, events = POLLIN };
            int ready = poll(ref fd, 1, 1000);
            if (ready == 0 && received.Count > 0)
            {
                // A message cut short (the hub gave up): start afresh with the next one.
                Log.Write(p.MachineId, $"usb dropped {received.Count} bytes of an incomplete message");
                received.Clear();
            }
            nint count = ready > 0 ? read(master, buffer, buffer.Length) : 0;
            if (ready > 0 && count <= 0) Thread.Sleep(100);
            if (count <= 0) continue;
            received.AddRange(new ArraySegment<byte>(buffer, 0, (int)count));
            while (received.Count >= 4)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(received.GetRange(0, 4).ToArray());
                if (length < 0 || length > Wire.MaxLength)
                {
                    Log.Write(p.MachineId, $"usb invalid message length {length}, {received.Count} bytes dropped");
                    received.Clear();
                    break;
                }
                if (received.Count < length + 4) break;
                byte[] body = received.GetRange(4, length).ToArray();
                received.RemoveRange(0, length + 4);
                byte[] reply = Wire.Frame(UiCommands.Handle(store, p, body, "usb"));
                // Answers the hub never read would come before this one: drop them.
                tcflush(slave, TCIFLUSH);
                for (int offset = 0, written; offset < reply.Length; offset += written)
                {
                    if ((written = (int)write(master, reply[offset..], reply.Length - offset)) > 0) continue;
                    Log.Write(p.MachineId, $"usb write to the pseudo-terminal failed (errno {Marshal.GetLastPInvokeError()})");
                    break;
                }
            }
        }
    }

    private static int Check(int result, string what)
    {
        if (result < 0) throw new Exception($"USB printer: {what} failed (errno {Marshal.GetLastPInvokeError()})");
        return result;
    }
}
