using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    /// <summary>
    /// One command to a printer, or one reply from it. protcol names the sender that handles it
    /// ("remote", "bulk", "snmp", "ui", "usb"...); an empty protcol marks an empty command.
    /// </summary>
    public class SocketCommand
    {
        public string protcol = string.Empty;
        public object? data;
        public DateTimeOffset arrivalTime = DateTimeOffset.Now;
    }

    /// <summary>
    /// A request to a printer model, serialized into the JObject handed to PrinterModel.Request.
    /// </summary>
    public class RequestJsonModel
    {
        public enum REQUEST_KEYS
        {
            HUB,
            PUT_UI_COMMAND,
            PUT_UI_PRIVATE_COMMAND,
            SERVICE_REQUEST,
        }

        [Newtonsoft.Json.JsonProperty("key")]
        public REQUEST_KEYS Key { get; set; }

        [Newtonsoft.Json.JsonProperty("value")]
        public JObject Value { get; set; } = new JObject();
    }

    /// <summary>
    /// The connection state of a printer.
    /// </summary>
    public enum PrinterConnectStatusEnum
    {
        /// <summary>Not connected yet.</summary>
        NONE = 0,
        Disconnect,
        Online,
        /// <summary>Reachable, but its last command failed.</summary>
        Unstable,
        /// <summary>Lost: its address went to another printer, or it went away.</summary>
        CLOSE,
        ErrorDisconnect,
        Offline,
    }

    /// <summary>
    /// How the hub deals with a printer: in charge of it or only viewing it, the method it keeps
    /// in touch by, and whether it reconnects by itself.
    /// </summary>
    public enum PrinterConnectSettingsEnum
    {
        INCHARGE,
        OTHER,
        METHOD_UDP,
        METHOD_TCP,
        AutoReconnect,
        Unsupported,
    }
}
