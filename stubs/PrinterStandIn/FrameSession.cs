// Stand-in for the printers (devices that can't be had here): one connection to a network printer's
// TCP port 9500, the frame protocol of RemoteCommandSender and EndianCheckSender.

using System.Buffers.Binary;
using System.Net.Sockets;

namespace PrinterStandIn;

public sealed class FrameSession(Store store, Printer p)
{
    private const byte ACK = 0x00, NAK = 0x01;
    // The data of the last type-0x00 command (REQ or SET) on this connection, which a GET then
    // reads through status 0x0001 and either 0x0003 or the stream.
    private ushort? pending;
    private byte[] pendingData = Array.Empty<byte>();
    private int polls, streamOffset;

    public void Run(NetworkStream stream)
    {
        stream.ReadTimeout = 30000;
        byte[] header = new byte[3];
        while (Wire.ReadFull(stream, header, 0, 3))
        {
            if (header[0] != 0x03)
            {
                // Out of step with the frames: nothing to resynchronize on.
                Log.Write(p.MachineId, $"remote frame starts with {header[0]:x2}, not 03 -> NAK, closed");
                stream.Write(Build(NAK, 0, 0x00, Array.Empty<byte>()));
                return;
            }
            byte[] frame = new byte[((header[1] << 8) | header[2]) + 4];
            header.CopyTo(frame, 0);
            if (!Wire.ReadFull(stream, frame, 3, frame.Length - 3)) return;
            byte[] reply = Answer(frame, out string log);
            Log.Write(p.MachineId, "remote " + log);
            // One write per reply: the senders take the length from their first read.
            stream.Write(reply);
        }
    }

    private byte[] Answer(byte[] frame, out string log)
    {
        int length = frame.Length - 4;
        ushort cmd = length >= 4 ? (ushort)((frame[4] << 8) | frame[5]) : (ushort)0;
        string name = cmd.ToString("x4");
        if (Checksum(frame) != frame[^1] || (length < 4 && !(length == 1 && frame[3] == 0x01)))
        {
            log = $"bad frame {Log.Hex(frame)} -> NAK";
            return Build(NAK, cmd, 0x00, Array.Empty<byte>());
        }
        if (length == 1) return StreamBlock(out log);
        byte type = frame[6];
        byte[] argument = frame[7..^1];
        if (type == 0x00)
        {
            // SET (with an argument) and REQ (without) look alike otherwise.
            lock (store.Lock)
            {
                if (argument.Length > 0) p.Registers[name] = Convert.ToHexString(argument);
                if (argument.Length > 0) store.Save();
                pendingData = Register(name) ?? Array.Empty<byte>();
            }
            (pending, polls, streamOffset) = (cmd, 0, 0);
            log = argument.Length > 0 ? $"SET {name} {Log.Hex(argument)} -> ACK" : $"REQ {name} -> ACK {Log.Hex(pendingData)}";
            return Build(ACK, cmd, type, argument.Length > 0 ? Array.Empty<byte>() : pendingData);
        }
        if (type != 0x01)
        {
            log = $"type {type:x2} {name} -> NAK";
            return Build(NAK, cmd, type, Array.Empty<byte>());
        }
        // GET, the argument is {0x00, size}. 0x0002 is the endian check: 0x1234 in this printer's
        // (big-endian) order. 0x0003 reads the data of the last type-0x00 command.
        int size = argument.Length >= 2 ? argument[1] : 0;
        byte[] data;
        lock (store.Lock)
        {
            data = cmd switch
            {
                0x0001 => Status(),
                0x0002 => new byte[] { 0x00, 0x00, 0x12, 0x34 },
                0x0003 => pendingData[..Math.Min(size, pendingData.Length)],
                _ => Register(name) ?? new byte[size]
            };
        }
        if (cmd == 0x0003) (pending, pendingData) = (null, Array.Empty<byte>());
        log = $"GET {name} -> ACK {Log.Hex(data)}";
        return Build(ACK, cmd, type, data);
    }

    // 8 status bytes: 0 state (0 idle, 1 printing, 2 paused), 1 error, 4-7 the data of the last
    // type-0x00 command as one 32-bit word, written big-endian as this printer writes it: its high
    // byte (4) the size, its low byte (7) the flags. The first poll says busy (0x40); then data of
    // up to 0xFF bytes gives its size (read with 0x0003), longer data the flag 0x20 (a stream).
    private byte[] Status()
    {
        byte[] status = new byte[8];
        status[0] = (string?)p.Parameters["state"] switch { "printing" => 1, "paused" => 2, _ => 0 };
        status[1] = (byte)(p.Parameters["error"]?.ToObject<int>() ?? 0);
        if (pending != null)
        {
            int n = pendingData.Length;
            (int size, int flags) = polls++ == 0 ? (0, 0x40) : n <= 0xFF ? (n, 0) : (0, 0x20);
            BinaryPrimitives.WriteUInt32BigEndian(status.AsSpan(4), (uint)(size << 24 | flags));
        }
        return status;
    }

    // The next stream block: 03, length (2 bytes) = payload + 1, 00, payload, checksum. A block of
    // length 2 or less ends the stream, so a payload is never a single byte; length 1 is the end.
    private byte[] StreamBlock(out string log)
    {
        int left = pending == null ? 0 : pendingData.Length - streamOffset;
        int count = Math.Min(200, left) - (left == 201 ? 1 : 0);
        byte[] payload = count > 1 ? pendingData[streamOffset..(streamOffset + count)] : Array.Empty<byte>();
        streamOffset += payload.Length;
        if (payload.Length == 0) (pending, pendingData) = (null, Array.Empty<byte>());
        log = payload.Length == 0 ? "stream end" : $"stream block {Log.Hex(payload)}";
        byte[] block = new byte[payload.Length + 5];
        (block[0], block[1], block[2]) = (0x03, (byte)((payload.Length + 1) >> 8), (byte)(payload.Length + 1));
        payload.CopyTo(block, 4);
        block[^1] = Checksum(block);
        return block;
    }

    private byte[]? Register(string name) => (string?)p.Registers[name] is string hex ? Convert.FromHexString(hex) : null;

    // 03, length (argument + 4, big endian), ack, cmd (big endian), type, argument, checksum.
    private static byte[] Build(byte ack, ushort cmd, byte type, byte[] argument)
    {
        byte[] frame = new byte[argument.Length + 8];
        (frame[0], frame[1], frame[2], frame[3]) = (0x03, (byte)((argument.Length + 4) >> 8), (byte)(argument.Length + 4), ack);
        (frame[4], frame[5], frame[6]) = ((byte)(cmd >> 8), (byte)cmd, type);
        argument.CopyTo(frame, 7);
        frame[^1] = Checksum(frame);
        return frame;
    }

    // The complement of the sum of every byte but the last, so that the frame sums to 0xFF.
    private static byte Checksum(byte[] frame)
    {
        byte sum = 0;
        for (int i = 0; i < frame.Length - 1; i++) sum += frame[i];
        return (byte)~sum;
    }
}
