// Stand-in plug-in: outside code the cloud distributes (a printer series plug-in), written here so
// the hub can be run against the printer stand-in (stubs/PrinterStandIn).
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Text;
using BrivaVo.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.StandInPrinter
{
    /// <summary>
    /// The model of the printer stand-in's printers (type "SV"). PrinterCommander creates it with
    /// (machineid, version, port, enqueue, d2cInvoke, notificationInvoke).
    ///
    /// Requests (a serialized RequestJsonModel {"key": REQUEST_KEYS as int or name, "value": {...}})
    /// become commands as follows; anything else is not accepted (Request returns false).
    ///   HUB {"type":"Initialize"}           endiancheck (network only), then ui {"type":"get"}
    ///   HUB {"type":"Sync"}                 ui {"type":"get"}
    ///   HUB {"type":"Bulk","data":b64[,"id"]}   bulk {"port":9520,"data":b64,"id"}    (network)
    ///   HUB {"type":"Panel","data":b64}     panel {"data":b64} (the PanelApkSender plug-in, 9530)
    ///   HUB {"type":"Snmp", ...}            snmp: the value without "type" (SNMPSender's request)
    ///   PUT_UI_COMMAND {"type":"UI_COMMAND","argument":{"key":k,"value":v}}
    ///                                       ui {"type":"set","key":k,"value":v}      (PatchSettings)
    ///   PUT_UI_COMMAND {"type":"UI_COMMAND","argument":{other}}
    ///                                       ui {"type":"operation","argument":{other}} (PostOperation)
    ///   PUT_UI_COMMAND {"type":"REMOTE_COMMAND","argument":{"key":"REQ:0101","value":"00ff"}}
    ///                                       remote {"type":"REQ","cmd":0x0101,"argument":bytes,
    ///                                       "isLittle":from the endian check}; key is TYPE:CMD with
    ///                                       TYPE REQ, SET or GET and CMD 4 hex digits, value the
    ///                                       argument bytes as hex (may be empty)      (network)
    ///   PUT_UI_PRIVATE_COMMAND {"type":"SVMODE_PROTECT","argument":{"term":int,"enable":bool}}
    ///                                       ui {"type":"svmode_protect","term","enable"}
    ///   SERVICE_REQUEST {"type":"D2CDiagnosticianRequest","argument":a}
    ///                                       ui {"type":"service_request","argument":a}
    /// The port picks the carrier: for an IPAddress a ui request goes as "ui" {"port":9510,
    /// "command":request}; for a string (the USB symbol) as "usb" {"data": base64 of the framed
    /// request (4-byte big-endian length, then UTF-8 JSON), "readlength":65536,"timeout":3000}.
    /// Over USB only the ui requests exist: Initialize is the get alone, and Bulk, Panel, Snmp and
    /// REMOTE_COMMAND are not accepted.
    ///
    /// Replies: a ui/usb reply's "parameters" are merged into Parameter. The outcome of a final
    /// reply is its "result" (ui/usb/endiancheck/remote/snmp, bulk "result", panel status 2 true
    /// and negative false); details are the printer's reply without "result", "parameters" and
    /// "success", with "reason" on a failure the printer explains (ui reason, snmp errorstatus,
    /// panel status). Remote details are {"type","cmd":hex,"argument":hex}. Progress (bulk,
    /// panel status 1) and "udp" notifications give no outcome: {"type":"status","parameters"}
    /// updates Parameter, {"type":"bulk","received":N} sets "lastbulk".
    /// </summary>
    public sealed class StandInPrinterModel : PrinterModel
    {
        public const int UI_PORT = 9510;
        public const int BULK_PORT = 9520;
        private static readonly string[] REMOTE_TYPES = { "REQ", "SET", "GET" };

        // From the endian check; the stand-in answers big endian.
        private bool _isLittle;

        public StandInPrinterModel(string machineid, string version, object port, Func<SocketCommand, bool> enqueue,
            Func<JObject, Task<JObject>>? d2cInvoke, Func<JObject, Task<bool>>? notificationInvoke)
            : base(machineid, version, port, enqueue, d2cInvoke, notificationInvoke)
        {
        }

        public override string PrinterType => "SV";

        /// <summary>
        /// The nickname, or the machine id when there is none.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(Nickname) ? MachineID : Nickname;

        public string ModelName => ReadText("model");

        public string SerialNumber => ReadText("serial");

        public string FirmwareVersion => ReadText("firmware");

        public string StatusText => ReadText("state");

        protected override List<SocketCommand>? CreateSocketCommands(JObject request)
        {
            if (!TryReadKey(request["key"], out RequestJsonModel.REQUEST_KEYS key) || request["value"] is not JObject value)
            {
                return null;
            }
            string type = value["type"]?.Type == JTokenType.String ? value["type"]!.ToObject<string>()! : string.Empty;
            bool network = GetPort() is IPAddress;
            JToken? argument = value["argument"];

            switch (key, type)
            {
                case (RequestJsonModel.REQUEST_KEYS.HUB, "Initialize"):
                    List<SocketCommand> commands = new List<SocketCommand>();
                    if (network)
                    {
                        commands.Add(new SocketCommand { protcol = "endiancheck", data = new JObject() });
                    }
                    commands.Add(UiCommand(new JObject { ["type"] = "get" }));
                    return commands;

                case (RequestJsonModel.REQUEST_KEYS.HUB, "Sync"):
                    return One(UiCommand(new JObject { ["type"] = "get" }));

                case (RequestJsonModel.REQUEST_KEYS.HUB, "Bulk") when network && IsBase64(value["data"]):
                    return One(new SocketCommand
                    {
                        protcol = "bulk",
                        data = new JObject
                        {
                            ["port"] = BULK_PORT,
                            ["data"] = value["data"]!.DeepClone(),
                            ["id"] = value["id"]?.ToString() ?? Guid.NewGuid().ToString(),
                        },
                    });

                case (RequestJsonModel.REQUEST_KEYS.HUB, "Panel") when network && IsBase64(value["data"]):
                    return One(new SocketCommand { protcol = "panel", data = new JObject { ["data"] = value["data"]!.DeepClone() } });

                case (RequestJsonModel.REQUEST_KEYS.HUB, "Snmp") when network:
                    JObject snmp = (JObject)value.DeepClone();
                    snmp.Remove("type");
                    return One(new SocketCommand { protcol = "snmp", data = snmp });

                case (RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND, "UI_COMMAND") when argument is JObject operation:
                    if (operation.ContainsKey("key") && operation.ContainsKey("value"))
                    {
                        return One(UiCommand(new JObject { ["type"] = "set", ["key"] = operation["key"]!.DeepClone(), ["value"] = operation["value"]!.DeepClone() }));
                    }
                    return One(UiCommand(new JObject { ["type"] = "operation", ["argument"] = operation.DeepClone() }));

                case (RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND, "REMOTE_COMMAND") when network && argument is JObject remote:
                    SocketCommand? remoteCommand = RemoteCommand(remote);
                    return remoteCommand == null ? null : One(remoteCommand);

                case (RequestJsonModel.REQUEST_KEYS.PUT_UI_PRIVATE_COMMAND, "SVMODE_PROTECT")
                    when argument is JObject svmode && svmode["term"]?.Type == JTokenType.Integer && svmode["enable"]?.Type == JTokenType.Boolean:
                    return One(UiCommand(new JObject { ["type"] = "svmode_protect", ["term"] = svmode["term"]!.DeepClone(), ["enable"] = svmode["enable"]!.DeepClone() }));

                case (RequestJsonModel.REQUEST_KEYS.SERVICE_REQUEST, "D2CDiagnosticianRequest"):
                    return One(UiCommand(new JObject { ["type"] = "service_request", ["argument"] = argument?.DeepClone() ?? new JObject() }));

                default:
                    return null;
            }
        }

        protected override bool? InterpretSocketCommand(SocketCommand command, out JObject details)
        {
            details = new JObject();
            JObject data = command.data as JObject ?? new JObject();
            bool result = data["result"]?.Type == JTokenType.Boolean && data["result"]!.ToObject<bool>();

            switch (command.protcol)
            {
                case "ui":
                    return result && data["response"] is JObject response ? ReadReply(response, details) : false;

                case "usb":
                    JObject? reply = result ? ParseFrame(data["data"]?.ToString()) : null;
                    return reply != null ? ReadReply(reply, details) : false;

                case "endiancheck":
                    if (result)
                    {
                        _isLittle = data["isLittle"]?.ToObject<bool>() ?? false;
                    }
                    return result;

                case "remote":
                    details["type"] = data["type"]?.ToString() ?? string.Empty;
                    details["cmd"] = (data["cmd"]?.ToObject<ushort>() ?? 0).ToString("X4", CultureInfo.InvariantCulture);
                    details["argument"] = HexOfBytes(data["argument"]);
                    return result;

                case "snmp":
                    foreach (var property in data.Properties().Where(property => property.Name != "result"))
                    {
                        details[property.Name] = property.Value.DeepClone();
                    }
                    if (!result && data["errorstatus"] != null)
                    {
                        details["reason"] = data["errorstatus"]!.DeepClone();
                    }
                    return result;

                case "bulk":
                    if (data["type"]?.ToString() != "result")
                    {
                        return null;
                    }
                    details["processid"] = data["processid"]?.DeepClone() ?? string.Empty;
                    return data["parameter"]?.Type == JTokenType.Boolean && data["parameter"]!.ToObject<bool>();

                case "panel":
                    int status = data["status"]?.Type == JTokenType.Integer ? data["status"]!.ToObject<int>() : 0;
                    if (status == 2)
                    {
                        return true;
                    }
                    if (status < 0)
                    {
                        details["reason"] = status;
                        return false;
                    }
                    return null;

                case "udp":
                    if (data["type"]?.ToString() == "status" && data["parameters"] is JObject parameters)
                    {
                        SetParameters(parameters);
                    }
                    else if (data["type"]?.ToString() == "bulk")
                    {
                        Parameter.SetParameter("lastbulk", new JObject
                        {
                            ["received"] = data["received"]?.DeepClone(),
                            ["time"] = command.arrivalTime.ToString("o", CultureInfo.InvariantCulture),
                        });
                    }
                    return null;

                default:
                    return null;
            }
        }

        /// <summary>
        /// Nickname changes also change DisplayName.
        /// </summary>
        protected override void RaisePropertyChanged(string propertyName)
        {
            base.RaisePropertyChanged(propertyName);
            if (propertyName == nameof(Nickname))
            {
                base.RaisePropertyChanged(nameof(DisplayName));
            }
        }

        /// <summary>
        /// A printer's JSON reply: its parameters go into Parameter, the rest into details.
        /// </summary>
        private bool ReadReply(JObject reply, JObject details)
        {
            if (reply["parameters"] is JObject parameters)
            {
                SetParameters(parameters);
            }
            foreach (var property in reply.Properties().Where(property => property.Name is not ("result" or "parameters" or "success")))
            {
                details[property.Name] = property.Value.DeepClone();
            }
            // A reply without "result" counts as done.
            return reply["result"]?.Type != JTokenType.Boolean || reply["result"]!.ToObject<bool>();
        }

        private void SetParameters(JObject parameters)
        {
            Parameter.SetParameters(parameters);
            RaisePropertyChanged(nameof(ModelName));
            RaisePropertyChanged(nameof(SerialNumber));
            RaisePropertyChanged(nameof(FirmwareVersion));
            RaisePropertyChanged(nameof(StatusText));
        }

        private string ReadText(string name)
        {
            JToken? value = Parameter.GetParameter(name);
            return value == null || value.Type == JTokenType.Null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// A JSON UI request on the carrier the port calls for.
        /// </summary>
        private SocketCommand UiCommand(JObject request)
        {
            if (GetPort() is IPAddress)
            {
                return new SocketCommand { protcol = "ui", data = new JObject { ["port"] = UI_PORT, ["command"] = request } };
            }
            byte[] body = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            return new SocketCommand
            {
                protcol = "usb",
                data = new JObject { ["data"] = Convert.ToBase64String(frame), ["readlength"] = 65536, ["timeout"] = 3000 },
            };
        }

        /// <summary>
        /// {"key":"REQ:0101","value":"hex"} as RemoteCommandSender's request; null when malformed.
        /// </summary>
        private SocketCommand? RemoteCommand(JObject remote)
        {
            string[] name = (remote["key"]?.Type == JTokenType.String ? remote["key"]!.ToObject<string>()! : string.Empty).Split(':');
            if (name.Length != 2 || !REMOTE_TYPES.Contains(name[0].Trim().ToUpperInvariant())
                || !ushort.TryParse(StripHexPrefix(name[1].Trim()), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ushort cmd) || cmd == 0)
            {
                return null;
            }
            JToken? value = remote["value"];
            if (value != null && value.Type is not (JTokenType.String or JTokenType.Null))
            {
                return null;
            }
            byte[] argument;
            try
            {
                string hex = StripHexPrefix(string.Concat((value?.ToObject<string>() ?? string.Empty).Where(c => !char.IsWhiteSpace(c))));
                argument = Convert.FromHexString(hex);
            }
            catch (FormatException)
            {
                return null;
            }
            return new SocketCommand
            {
                protcol = "remote",
                data = new JObject
                {
                    ["type"] = name[0].Trim().ToUpperInvariant(),
                    ["cmd"] = cmd,
                    ["argument"] = Convert.ToBase64String(argument),
                    ["isLittle"] = _isLittle,
                },
            };
        }

        private static string StripHexPrefix(string text)
        {
            return text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? text.Substring(2) : text;
        }

        /// <summary>
        /// The JSON object in a framed reply (base64); null when it is not one.
        /// </summary>
        private static JObject? ParseFrame(string? base64)
        {
            try
            {
                byte[] frame = Convert.FromBase64String(base64 ?? string.Empty);
                int length = frame.Length >= 4 ? BinaryPrimitives.ReadInt32BigEndian(frame) : -1;
                if (length <= 0 || length > frame.Length - 4)
                {
                    return null;
                }
                return JObject.Parse(Encoding.UTF8.GetString(frame, 4, length));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The reply's byte[] (a bytes value, or base64 text once serialized) as hex.
        /// </summary>
        private static string HexOfBytes(JToken? bytes)
        {
            try
            {
                return Convert.ToHexString(bytes?.ToObject<byte[]>() ?? Array.Empty<byte>());
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static bool IsBase64(JToken? token)
        {
            if (token?.Type != JTokenType.String)
            {
                return false;
            }
            byte[] buffer = new byte[((string)token!).Length];
            return Convert.TryFromBase64String((string)token!, buffer, out _);
        }

        private static bool TryReadKey(JToken? token, out RequestJsonModel.REQUEST_KEYS key)
        {
            key = default;
            if (token?.Type == JTokenType.Integer)
            {
                int number = token.ToObject<int>();
                key = (RequestJsonModel.REQUEST_KEYS)number;
                return Enum.IsDefined(key);
            }
            return token?.Type == JTokenType.String && Enum.TryParse((string)token!, false, out key) && Enum.IsDefined(key);
        }

        private static List<SocketCommand> One(SocketCommand command)
        {
            return new List<SocketCommand> { command };
        }
    }
}
