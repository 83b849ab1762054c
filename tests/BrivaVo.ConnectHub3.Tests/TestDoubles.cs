using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Core.Scheduler;
using Newtonsoft.Json.Linq;

// The tests drive real sockets with the senders' one-second timeouts, and the app's shared host:
// run one at a time so that none waits on a thread another holds.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// A printer model as a plug-in would write it: a request goes out as one "remote" command and
    /// the reply's result ends it.
    /// </summary>
    public sealed class TestPrinterModel : PrinterModel
    {
        public TestPrinterModel(string machineid, string version, object port, Func<SocketCommand, bool> enqueue,
            Func<JObject, Task<JObject>> d2cInvoke, Func<JObject, Task<bool>> notificationInvoke)
            : base(machineid, version, port, enqueue, d2cInvoke, notificationInvoke) { }

        public override string PrinterType => "TESTPRINTER";

        protected override List<SocketCommand> CreateSocketCommands(JObject request)
        {
            return request["value"] is JObject value ? new List<SocketCommand> { new SocketCommand { protcol = "remote", data = value } } : null;
        }

        protected override bool? InterpretSocketCommand(SocketCommand command, out JObject details)
        {
            details = command.data as JObject ?? new JObject();
            return details["result"]?.ToObject<bool>();
        }
    }

    /// <summary>
    /// Everything the core asks of the app, answered from a temp folder; plug-ins come from this
    /// test assembly, and the cloud from a function the test sets.
    /// </summary>
    public sealed class TestHost : IDLLManagerInitializer, IPrinterCommanderInitializer, IEventSchedulerInitializer, ISQLiteAccessorInitializer, IAccountManagerInitializer, IIoTHubDevicesInitializer
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "connecthub-tests", Guid.NewGuid().ToString("N"));
        public Func<JObject, Task<JObject>> D2C = _ => Task.FromResult(new JObject { ["result"] = false });
        public readonly List<SocketCommand> Sent = new List<SocketCommand>();
        public readonly DLLManager DllManager;
        public PrinterCommander Commander;
        public SQLiteAccessor Accessor;

        public TestHost()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "dlls"));
            DllManager = new DLLManager(this);
            Commander = new PrinterCommander(this);
            Accessor = new SQLiteAccessor(this);
        }

        // IDLLManagerInitializer
        public Task<bool> DownloadDLLs(HashSet<string> dllNames) => Task.FromResult(true);
        public Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames) => Task.FromResult(new Dictionary<string, Version>());
        // The default plug-in is this test assembly, always up to date.
        public Task<Dictionary<string, Version>> GetDefaultDllVersions(bool force = false) => Task.FromResult(new Dictionary<string, Version> { ["TestPrinter.dll"] = new Version(1, 0) });
        public Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames) => dllNames.ToDictionary(name => name, name => new Version(1, 0));
        public Assembly SearchPlugin;
        public Assembly GetDllAssembly(string dllName) => dllName == "TestPrinter.dll" ? typeof(TestPrinterModel).Assembly : dllName == "EVLEBEXPrinterSearch.dll" ? SearchPlugin : null;
        public Type ControlBaseType() => typeof(BrivaVo.CommonUtility.CommonUtilityControl);
        public IoTHubDevices GetIoTHubDevicesInstance() => null;

        // IPrinterCommanderInitializer
        public string DllFolderPath() => Path.Combine(Folder, "dlls");
        public Func<SocketCommand, bool> GetEnqueueFunction(string machineid) => command => { lock (Sent) { Sent.Add(command); } return true; };
        public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => message => D2C(message);
        public DLLManager GetDllManagerInstance() => DllManager;
        public Func<JObject, Task<bool>> GetNotificationInvokeFunction() => _ => Task.FromResult(true);
        public Func<JObject, Task<JObject>> GetModelD2CInvokeFunction(string machineid) => GetD2CInvokeFunction();
        public Func<JObject, Task<bool>> GetModelNotificationInvokeFunction(string machineid) => GetNotificationInvokeFunction();

        // IEventSchedulerInitializer
        public PrinterCommander GetPrinterCommanderInstance() => Commander;
        public IAccountManager GetAccountManagerInterface() => Account;
        public SQLiteAccessor GetSQLiteAccessorInstance() => Accessor;
        public IAccountManager Account { get; set; }

        // ISQLiteAccessorInitializer
        public string GetFolderPath() => Path.Combine(Folder, "localdata");
        public string GetDBFileName() => "SQLiteData.db";

        // IAccountManagerInitializer
        public BrivaVo.Common.Interface.ILocalResourceAccessor GetLocalResourceAccessorInstance() => Accessor;

        // IIoTHubDevicesInitializer
        public void SetPrinterListChangedNotificationHandler(System.Collections.Specialized.NotifyCollectionChangedEventHandler handler) => Commander.PrinterList.CollectionChanged += handler;
        public Func<JObject, Action<bool, JObject>, bool> GetPrinterModelRequestFunction(string machineid) => Commander.PrinterList.TryGetValue(machineid, out var model) ? model.Request : null;
        public PrinterParameter GetPrinterParameter(string machineid) => Commander.PrinterList.TryGetValue(machineid, out var model) ? model.Parameter : null;
        public PrinterModel GetPrinterModel(string machineid) => Commander.PrinterList.TryGetValue(machineid, out var model) ? model : null;
        public DLLManager GetDLLManagerInstance() => DllManager;
        public IAccountManager GetAccountManagerInstance() => Account;
    }

    /// <summary>
    /// A printer's port-9500 frame protocol on one loopback address: each frame received is
    /// answered with the frame that reply builds, or with nothing when it gives null.
    /// </summary>
    public sealed class FramePrinter : IDisposable
    {
        private readonly TcpListener _listener;
        public readonly List<(ushort cmd, byte type, byte[] argument)> Received = new();

        public FramePrinter(IPAddress address, Func<ushort, byte[], byte[]> reply)
        {
            _listener = new TcpListener(address, 9500);
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        {
                            var stream = client.GetStream();
                            var header = new byte[3];
                            while (await ReadExactly(stream, header))
                            {
                                int length = (header[1] << 8) | header[2];
                                var rest = new byte[length + 1];
                                if (!await ReadExactly(stream, rest)) { return; }
                                ushort cmd = (ushort)((rest[1] << 8) | rest[2]);
                                var argument = rest[4..^1];
                                lock (Received) { Received.Add((cmd, rest[3], argument)); }
                                var answer = reply(cmd, argument);
                                if (answer != null) { await stream.WriteAsync(answer); }
                            }
                        }
                    });
                }
            });
        }

        private static async Task<bool> ReadExactly(NetworkStream stream, byte[] buffer)
        {
            try { await stream.ReadExactlyAsync(buffer); return true; } catch { return false; }
        }

        /// <summary>
        /// An ACK frame: 0x03, length, 0x00, command, type 0x00, argument, checksum (NOT of the sum).
        /// </summary>
        public static byte[] Ack(ushort cmd, byte[] argument)
        {
            var frame = new byte[argument.Length + 8];
            int length = argument.Length + 4;
            frame[0] = 0x03; frame[1] = (byte)(length >> 8); frame[2] = (byte)length;
            frame[4] = (byte)(cmd >> 8); frame[5] = (byte)cmd;
            argument.CopyTo(frame, 7);
            byte sum = 0;
            for (int i = 0; i < frame.Length - 1; i++) { sum += frame[i]; }
            frame[^1] = (byte)~sum;
            return frame;
        }

        public void Dispose() => _listener.Stop();
    }
}
