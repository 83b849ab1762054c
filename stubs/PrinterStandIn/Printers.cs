// Stand-in for the printers (devices that can't be had here): their state in <data>/printers.json,
// the JSON UI commands (shared by TCP 9510 and the USB pseudo-terminal), the UDP notifications to
// the hub, the 4-byte length + JSON framing, and the log.

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrinterStandIn;

public static class Log
{
    public static void Write(string who, string text) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {who} {text}");

    public static string Hex(byte[] bytes) =>
        bytes.Length <= 32 ? Convert.ToHexString(bytes) : $"{Convert.ToHexString(bytes, 0, 32)}... ({bytes.Length} bytes)";
}

// One printer: its entry in printers.json (machineid, connection "network"|"usb", address, version,
// dllname, driver, parameters, snmp, registers, svmode, servicerequest).
public sealed class Printer
{
    public JObject Data { get; }

    public Printer(JObject data)
    {
        Data = data;
        Data["snmp"] ??= new JObject { ["sysContact"] = "", ["sysLocation"] = "" };
        Data["registers"] ??= new JObject();
    }

    public string MachineId => (string?)Data["machineid"] ?? "";
    public bool IsUsb => (string?)Data["connection"] == "usb";
    public IPAddress Address => IPAddress.Parse((string?)Data["address"] ?? "");
    public JObject Parameters => (JObject)Data["parameters"]!;
    public JObject Registers => (JObject)Data["registers"]!;
    public JObject SnmpValues => (JObject)Data["snmp"]!;

    public JObject Identity() => new JObject
    {
        ["machineid"] = MachineId, ["version"] = Data["version"], ["dllname"] = Data["dllname"],
        ["model"] = Parameters["model"], ["serial"] = Parameters["serial"], ["firmware"] = Parameters["firmware"]
    };
}

// All printers and the file they persist in. Lock before reading or changing a printer.
public sealed class Store
{
    public readonly object Lock = new object();
    public string Folder { get; }
    public List<Printer> Printers { get; }
    private readonly JObject root;
    private readonly string file;

    public Store(string folder)
    {
        Folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(Folder);
        file = Path.Combine(Folder, "printers.json");
        root = File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject
        {
            ["printers"] = new JArray
            {
                Seed("SIM-0001", "network", "127.0.0.2", "SV-100", "SN0001", "1.0.0"),
                Seed("SIM-0002", "network", "127.0.0.3", "SV-200", "SN0002", "1.1.0"),
                Seed("SIM-0003", "usb", "", "SV-300", "SN0003", "1.0.0")
            }
        };
        Printers = ((JArray)root["printers"]!).Cast<JObject>().Select(entry => new Printer(entry)).ToList();
        Save();
    }

    public void Save()
    {
        File.WriteAllText(file + ".tmp", root.ToString(Formatting.Indented));
        File.Move(file + ".tmp", file, true);
    }

    private static JObject Seed(string id, string connection, string address, string model, string serial, string firmware)
    {
        JObject entry = new JObject
        {
            ["machineid"] = id, ["connection"] = connection, ["address"] = address, ["version"] = "1.0.0", ["dllname"] = "StandInPrinter.dll",
            ["parameters"] = new JObject
            {
                ["machineid"] = id, ["model"] = model, ["serial"] = serial, ["firmware"] = firmware, ["state"] = "idle", ["error"] = 0,
                ["ink"] = new JObject { ["C"] = 80, ["M"] = 75, ["Y"] = 90, ["K"] = 60 },
                ["sleep"] = new JObject { ["enable"] = true, ["minutes"] = 15 },
                ["language"] = "en",
                ["ipconfig"] = new JObject { ["dhcp"] = false, ["address"] = address }
            }
        };
        if (connection == "usb") entry["driver"] = $"StandIn {model} Driver";
        return entry;
    }
}

// UDP notifications from a network printer's own address to the hub (UDPReceiver, port 9500).
// The USB printer has no address, so it sends none.
public static class Notifier
{
    public static IPEndPoint Hub = new IPEndPoint(IPAddress.Loopback, 9500);

    public static void Send(Printer p, JObject message)
    {
        if (p.IsUsb) return;
        string text = message.ToString(Formatting.None);
        try
        {
            using UdpClient udp = new UdpClient(new IPEndPoint(p.Address, 0));
            byte[] datagram = Encoding.UTF8.GetBytes(text);
            udp.Send(datagram, datagram.Length, Hub);
            Log.Write(p.MachineId, $"notify {Hub} {text}");
        }
        catch (Exception ex)
        {
            Log.Write(p.MachineId, $"notify {Hub} failed: {ex.Message}");
        }
    }
}

// The 4-byte big-endian length + UTF-8 JSON framing of ports 9510 and 9530 and of USB.
public static class Wire
{
    public const int MaxLength = 16 * 1024 * 1024;

    // Reads exactly count bytes; false when the peer closed first.
    public static bool ReadFull(Stream stream, byte[] buffer, int offset, int count)
    {
        for (int read; count > 0; offset += read, count -= read)
        {
            if ((read = stream.Read(buffer, offset, count)) == 0) return false;
        }
        return true;
    }

    // The body of the next message, or null when the peer closed.
    public static byte[]? ReadMessage(Stream stream)
    {
        byte[] header = new byte[4];
        if (!ReadFull(stream, header, 0, 4)) return null;
        int length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length < 0 || length > MaxLength) throw new InvalidDataException($"invalid message length {length}");
        byte[] body = new byte[length];
        return ReadFull(stream, body, 0, length) ? body : null;
    }

    public static byte[] Frame(JObject message)
    {
        byte[] body = Encoding.UTF8.GetBytes(message.ToString(Formatting.None));
        byte[] frame = new byte[body.Length + 4];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        return frame;
    }
}

// The JSON UI commands (UICommandSender's "command" object).
public static class UiCommands
{
    private static readonly string[] Settable = { "sleep", "language", "ipconfig" };

    public static JObject Handle(Store store, Printer p, byte[] body, string via)
    {
        JObject command;
        try
        {
            command = JObject.Parse(Encoding.UTF8.GetString(body));
        }
        catch (JsonException)
        {
            Log.Write(p.MachineId, $"{via} not a JSON object -> fail -1");
            return Fail(-1);
        }
        string type = Text(command["type"]) ?? "";
        string? detail = null;
        JObject reply;
        JObject? changed = null;
        lock (store.Lock)
        {
            try
            {
                switch (type)
                {
                    case "identify":
                        reply = p.Identity();
                        reply.AddFirst(new JProperty("result", true));
                        break;
                    case "get":
                        reply = Ok(p);
                        break;
                    case "set":
                        detail = Text(command["key"]);
                        changed = Set(p, detail ?? "", command["value"]);
                        reply = changed != null ? Ok(p) : Fail(-2);
                        break;
                    case "operation":
                        detail = Text(command["argument"]?["operation"]);
                        changed = Operate(p, detail);
                        reply = changed != null ? Ok(p) : Fail(-3);
                        break;
                    case "svmode_protect":
                        int term = command["term"]?.ToObject<int>() ?? 0;
                        bool enable = command["enable"]?.ToObject<bool>() ?? false;
                        p.Data["svmode"] = new JObject { ["term"] = term, ["enable"] = enable };
                        reply = new JObject { ["result"] = true, ["term"] = term, ["enable"] = enable };
                        break;
                    case "service_request":
                        p.Data["servicerequest"] = command["argument"]?.DeepClone() ?? JValue.CreateNull();
                        reply = new JObject { ["result"] = true };
                        break;
                    default:
                        reply = Fail(-1);
                        break;
                }
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException or FormatException or InvalidCastException)
            {
                // A field of the wrong type (e.g. "term": "x", or "argument" not an object).
                reply = Fail(-2);
            }
            if (changed != null || type is "svmode_protect" or "service_request") store.Save();
        }
        bool ok = reply["result"]?.ToObject<bool>() == true;
        Log.Write(p.MachineId, $"{via} {type}{(detail == null ? "" : " " + detail)} -> {(ok ? "ok" : "fail " + reply["reason"])}");
        if (changed != null) Notifier.Send(p, new JObject { ["type"] = "status", ["parameters"] = changed });
        return reply;
    }

    private static JObject Ok(Printer p) => new JObject { ["result"] = true, ["parameters"] = p.Parameters.DeepClone() };

    private static JObject Fail(int reason) => new JObject { ["result"] = false, ["reason"] = reason };

    private static string? Text(JToken? token) => token?.Type == JTokenType.String ? (string?)token : null;

    // Sets a settable parameter ("sleep", or a path in it such as "sleep/minutes"). An object value is
    // merged into the object it replaces; every name in it must exist there with the same kind of
    // value. Returns the changed top-level parameter, or null when the set is refused.
    private static JObject? Set(Printer p, string key, JToken? value)
    {
        string[] path = key.Split('/');
        if (value == null || !Settable.Contains(path[0])) return null;
        JObject? owner = p.Parameters;
        for (int i = 0; i < path.Length - 1; i++) owner = owner?[path[i]] as JObject;
        if (owner?[path[^1]] is not JToken old || !Fits(old, value)) return null;
        if (old is JObject oldObject)
        {
            oldObject.Merge(value);
        }
        else
        {
            owner[path[^1]] = value.DeepClone();
        }
        return new JObject { [path[0]] = p.Parameters[path[0]]!.DeepClone() };
    }

    private static bool Fits(JToken old, JToken value) => old is JObject oldObject
        ? value is JObject valueObject && valueObject.Properties().All(property => oldObject[property.Name] is JToken t && Fits(t, property.Value))
        : Kind(old) == Kind(value);

    private static string Kind(JToken token) => token.Type is JTokenType.Integer or JTokenType.Float ? "number" : token.Type.ToString();

    private static JObject? Operate(Printer p, string? operation)
    {
        string? state = operation switch { "print" => "printing", "pause" => "paused", "resume" => "printing", "cancel" => "idle", _ => null };
        if (state == null) return null;
        p.Parameters["state"] = state;
        return new JObject { ["state"] = state };
    }
}
