// Stand-in for the printers (devices that can't be had here): the network printer's SNMP v1/v2c
// agent on UDP 161 (GetRequest and SetRequest), BER encoded and decoded by hand.

using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace PrinterStandIn;

public static class Snmp
{
    private const string SysDescr = "1.3.6.1.2.1.1.1.0", SysContact = "1.3.6.1.2.1.1.4.0", SysName = "1.3.6.1.2.1.1.5.0";
    private const string SysLocation = "1.3.6.1.2.1.1.6.0", PrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1", Serial = "1.3.6.1.2.1.43.5.1.1.17.1";
    private static readonly string[] Known = { SysDescr, SysContact, SysName, SysLocation, PrinterStatus, Serial };
    // The writable OIDs and their names in the printer's "snmp" state.
    private static readonly Dictionary<string, string> Writable = new() { [SysContact] = "sysContact", [SysLocation] = "sysLocation" };

    private record struct Tlv(byte Tag, byte[] Value, byte[] Raw);

    // Binds UDP 161 on the printer's address now, then answers requests.
    public static void Start(Store store, Printer p)
    {
        UdpClient udp;
        try
        {
            udp = new UdpClient(new IPEndPoint(p.Address, 161));
        }
        catch (SocketException ex)
        {
            throw new Exception($"{p.MachineId}: UDP {p.Address}:161: {ex.Message}", ex);
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    UdpReceiveResult received = await udp.ReceiveAsync();
                    byte[]? reply = Answer(store, p, received.Buffer, out string log);
                    Log.Write(p.MachineId, "snmp " + log);
                    if (reply != null) await udp.SendAsync(reply, reply.Length, received.RemoteEndPoint);
                }
                catch (Exception ex)
                {
                    // Not BER, or not an SNMP message: no answer.
                    Log.Write(p.MachineId, $"snmp malformed message dropped ({ex.GetType().Name})");
                }
            }
        });
    }

    private static byte[]? Answer(Store store, Printer p, byte[] message, out string log)
    {
        List<Tlv> parts = Parse(Parse(message)[0].Value);
        int version = (int)new BigInteger(parts[0].Value, false, true);
        string community = Encoding.UTF8.GetString(parts[1].Value);
        bool v1 = version == 0, set = parts[2].Tag == 0xA3;
        string name = $"{(v1 ? "v1" : "v2c")} {(set ? "set" : "get")}";
        // Only GetRequest (A0) and SetRequest (A3) are served in this stub. A GetNextRequest or a
        // v2c GetBulkRequest is dropped without an answer, unlike an SNMP agent, which answers
        // both, so a tool that walks the MIB gets no reply here.
        if (version is not (0 or 1) || (parts[2].Tag != 0xA0 && !set))
        {
            log = $"version {version} pdu {parts[2].Tag:x2} not supported, dropped";
            return null;
        }
        if (community != "public" && community != "private")
        {
            log = $"{name} community \"{community}\" unknown, no answer";
            return null;
        }
        List<Tlv> pdu = Parse(parts[2].Value);
        List<Tlv> bindings = Parse(pdu[3].Value);
        List<List<Tlv>> pairs = bindings.Select(binding => Parse(binding.Value)).ToList();
        List<string> oids = pairs.Select(pair => DecodeOid(pair[0].Value)).ToList();
        int status = 0, index = 0;
        List<byte[]> answers = new List<byte[]>();
        lock (store.Lock)
        {
            for (int i = 0; i < pairs.Count && status == 0; i++)
            {
                byte[]? value = set ? null : Get(p, oids[i]);
                status = !set ? (value == null && v1 ? 2 : 0)                  // noSuchName
                    : community != "private" ? (v1 ? 4 : 6)                    // readOnly / noAccess
                    : !Known.Contains(oids[i]) ? (v1 ? 2 : 17)                 // noSuchName / notWritable
                    : !Writable.ContainsKey(oids[i]) ? (v1 ? 4 : 17)           // readOnly / notWritable
                    : pairs[i][1].Tag != 0x04 ? (v1 ? 3 : 7)                   // badValue / wrongType
                    : 0;
                index = status != 0 ? i + 1 : 0;
                // v2c: an unknown OID gets noSuchObject (0x80).
                answers.Add(set ? bindings[i].Raw : Encode(0x30, pairs[i][0].Raw, value ?? new byte[] { 0x80, 0x00 }));
            }
            if (status == 0 && set)
            {
                for (int i = 0; i < pairs.Count; i++) p.SnmpValues[Writable[oids[i]]] = Encoding.UTF8.GetString(pairs[i][1].Value);
                store.Save();
            }
        }
        // An error: the request's bindings come back as they were.
        if (status != 0) answers = bindings.Select(binding => binding.Raw).ToList();
        log = $"{name} {string.Join(" ", oids)} -> {(status == 0 ? "ok" : $"error {status} at {index}")}";
        byte[] response = Encode(0xA2, pdu[0].Raw, Integer(status), Integer(index), Encode(0x30, answers.ToArray()));
        return Encode(0x30, Integer(version), parts[1].Raw, response);
    }

    // The encoded value of a known OID, or null.
    private static byte[]? Get(Printer p, string oid) => oid switch
    {
        SysDescr => Text($"{p.Parameters["model"]} {p.Parameters["firmware"]}"),
        SysContact => Text((string?)p.SnmpValues["sysContact"] ?? ""),
        SysName => Text(p.MachineId),
        SysLocation => Text((string?)p.SnmpValues["sysLocation"] ?? ""),
        PrinterStatus => Integer((string?)p.Parameters["state"] switch { "idle" => 3, "printing" => 4, _ => 1 }),
        Serial => Text((string?)p.Parameters["serial"] ?? ""),
        _ => null
    };

    private static byte[] Text(string text) => Encode(0x04, Encoding.UTF8.GetBytes(text));

    private static byte[] Integer(int value) => Encode(0x02, new BigInteger(value).ToByteArray(false, true));

    // Splits a concatenation of TLVs (short or long form lengths).
    private static List<Tlv> Parse(byte[] buffer)
    {
        List<Tlv> items = new List<Tlv>();
        for (int pos = 0; pos < buffer.Length;)
        {
            int start = pos, length = buffer[pos + 1];
            pos += 2;
            if (length >= 0x80)
            {
                int count = length & 0x7F;
                if (count == 0 || count > 3) throw new FormatException("unsupported length");
                for (length = 0; count > 0; count--) length = (length << 8) | buffer[pos++];
            }
            items.Add(new Tlv(buffer[start], buffer[pos..(pos + length)], buffer[start..(pos + length)]));
            pos += length;
        }
        return items;
    }

    private static byte[] Encode(byte tag, params byte[][] parts)
    {
        byte[] content = parts.SelectMany(part => part).ToArray();
        byte[] header = content.Length < 0x80 ? new byte[] { tag, (byte)content.Length }
            : content.Length <= 0xFF ? new byte[] { tag, 0x81, (byte)content.Length }
            : new byte[] { tag, 0x82, (byte)(content.Length >> 8), (byte)content.Length };
        return header.Concat(content).ToArray();
    }

    private static string DecodeOid(byte[] value)
    {
        List<ulong> arcs = new List<ulong>();
        ulong sub = 0;
        foreach (byte b in value)
        {
            sub = (sub << 7) | (byte)(b & 0x7F);
            if ((b & 0x80) != 0) continue;
            // The first subidentifier holds the first two arcs: X * 40 + Y.
            if (arcs.Count == 0) arcs.Add(Math.Min(sub / 40, 2));
            arcs.Add(arcs.Count == 1 ? sub - arcs[0] * 40 : sub);
            sub = 0;
        }
        return string.Join(".", arcs);
    }
}
