using System.Collections.Concurrent;
using System.Net;
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    /// <summary>
    /// The base of a plug-in's printer model. It keeps the printer's state, port and parameters,
    /// puts requests on the hub's send queue and routes the replies to the request that waits for
    /// them. A plug-in supplies how a request becomes SocketCommands and what a reply means.
    /// </summary>
    public abstract class PrinterModel : NotificationObject
    {
        private readonly Func<SocketCommand, bool> _enqueue;
        protected readonly Func<JObject, Task<JObject>>? D2CInvoke;
        protected readonly Func<JObject, Task<bool>>? NotificationInvoke;
        private object _port;
        private string? _nickname;
        private PrinterConnectSettingsEnum _connectionSettings = PrinterConnectSettingsEnum.INCHARGE;
        private PrinterConnectStatusEnum _connectionStatus = PrinterConnectStatusEnum.NONE;

        /// <summary>
        /// Requests sent and not answered yet, per protocol, oldest first. The send queue sends
        /// one command a machine at a time, so replies come back in that order.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentQueue<Action<bool, JObject>?>> _pending = new();

        /// <summary>
        /// port is an IPAddress for a network printer, the device symbol string for USB.
        /// </summary>
        protected PrinterModel(string machineid, string version, object port, Func<SocketCommand, bool> enqueue,
            Func<JObject, Task<JObject>>? d2cInvoke, Func<JObject, Task<bool>>? notificationInvoke)
        {
            MachineID = machineid;
            Version = version;
            _port = port;
            _enqueue = enqueue;
            D2CInvoke = d2cInvoke;
            NotificationInvoke = notificationInvoke;
        }

        public string MachineID { get; }

        public string Version { get; }

        public abstract string PrinterType { get; }

        public PrinterParameter Parameter { get; } = new PrinterParameter();

        public string? Nickname
        {
            get { return _nickname; }
            set
            {
                if (_nickname != value)
                {
                    _nickname = value;
                    RaisePropertyChanged(nameof(Nickname));
                }
            }
        }

        public PrinterConnectSettingsEnum ConnectionSettings
        {
            get { return _connectionSettings; }
            set
            {
                if (_connectionSettings != value)
                {
                    _connectionSettings = value;
                    RaisePropertyChanged(nameof(ConnectionSettings));
                }
            }
        }

        public PrinterConnectStatusEnum ConnectionStatus
        {
            get { return _connectionStatus; }
            set
            {
                if (_connectionStatus != value)
                {
                    _connectionStatus = value;
                    RaisePropertyChanged(nameof(ConnectionStatus));
                }
            }
        }

        public object GetPort()
        {
            return _port;
        }

        /// <summary>
        /// True when the port changed.
        /// </summary>
        public bool SetPort(object port)
        {
            if (Equals(_port, port))
            {
                return false;
            }
            _port = port;
            RaisePropertyChanged("Port");
            return true;
        }

        /// <summary>
        /// True when the request was accepted. The callback later gets whether the printer did it,
        /// and the details of its reply.
        /// </summary>
        public bool Request(JObject request, Action<bool, JObject>? callback = null)
        {
            List<SocketCommand>? commands = CreateSocketCommands(request);
            if (commands == null || commands.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < commands.Count; i++)
            {
                // Only the last command's reply ends the request.
                _pending.GetOrAdd(commands[i].protcol, _ => new ConcurrentQueue<Action<bool, JObject>?>())
                    .Enqueue(i == commands.Count - 1 ? callback : null);
                if (!_enqueue(commands[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replies from the senders and notifications from the UDP receiver arrive here.
        /// </summary>
        public void ProcessSocketCommand(SocketCommand command)
        {
            bool? result = InterpretSocketCommand(command, out JObject details);
            if (result is bool success && _pending.TryGetValue(command.protcol, out var queue) && queue.TryDequeue(out var callback))
            {
                callback?.Invoke(success, details);
            }
        }

        /// <summary>
        /// Turns a request (a serialized RequestJsonModel) into the commands to send; null or empty
        /// when the printer does not take it.
        /// </summary>
        protected abstract List<SocketCommand>? CreateSocketCommands(JObject request);

        /// <summary>
        /// Reads a reply or notification into Parameter. Returns the outcome when it is the final
        /// reply to a sent command, null when it is not (progress, notifications).
        /// </summary>
        protected abstract bool? InterpretSocketCommand(SocketCommand command, out JObject details);
    }
}
