/*
 * Runs each direct method end to end. A test posts to the cloud service's hub endpoint, which
 * relays the call to the app's IoT Hub device, and the handler answers from printer SIM-0001
 * through its PrinterModel. The Hub class fixture sets this up once for the class: it signs in,
 * runs the splash process and registers SIM-0001 unless it is already listed. It then waits for
 * the printer's model parameter, starts the IoT Hub device and retries GetSettings until the relay
 * answers. Tests go through Call and Reported and also read the model, printers.json and the
 * printer process's log. Each test puts back the settings, nickname, connection setting and plan
 * it changes.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Maui.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// Direct methods posted to the cloud stand-in's hub (POST /twins/{deviceId}/methods), relayed to
    /// the app's IoT Hub device and answered from the stand-in printer SIM-0001.
    /// </summary>
    [Collection("App")]
    public class DirectMethodTests : IClassFixture<DirectMethodTests.Hub>
    {
        public const string Id = "SIM-0001";

        /// <summary>
        /// The app signed in, SIM-0001 registered and connected, and the app's IoT Hub device up.
        /// </summary>
        public sealed class Hub : IAsyncLifetime
        {
            public readonly HttpClient Cloud = new HttpClient { BaseAddress = new Uri(CloudStandInTests.CloudUrl) };
            // The PC's device ID as IoTHubDevices takes it: the first non-loopback interface's MAC.
            public readonly string DeviceId = NetworkInterface.GetAllNetworkInterfaces()
                .First(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType is not (NetworkInterfaceType.Unknown or NetworkInterfaceType.Loopback) && i.GetPhysicalAddress().ToString() != "")
                .GetPhysicalAddress().ToString();
            /// <summary>
            /// Taken from the commander's printer list. The tests see the handlers' changes, such
            /// as the nickname, on this same object.
            /// </summary>
            public PrinterModel Model;
            /// <summary>
            /// True only when this fixture registered SIM-0001, so DisposeAsync deletes only a
            /// printer it added.
            /// </summary>
            private bool _registered;

            public async Task InitializeAsync()
            {
                var account = DIContainer.AccountManagerInstance();
                if (!account.IsSignIn)
                {
                    account.SetSigninInfo(CloudStandInTests.User, CloudStandInTests.Password);
                    Assert.True(await account.SignIn(true));
                }
                Assert.True(await DIContainer.EventSchedulerInstance().SplashProcess(true));
                var commander = DIContainer.PrinterCommanderInstance();
                // The scheduler connects a machine once per run: a SIM-0001 another test registered is used as it is.
                _registered = !commander.PrinterList.ContainsKey(Id);
                if (_registered)
                {
                    Assert.True(await commander.RegisterPrinter(Id, "1.0.0", IPAddress.Parse("127.0.0.2"), "StandInPrinter.dll"));
                }
                Model = commander.PrinterList[Id];
                // With auto-reconnect set, the printer's parameters are read. The next line waits
                // up to 20 s for model to appear among them.
                await commander.RequestChangePrinterConnectSetting(Model, PrinterConnectSettingsEnum.AutoReconnect, true);
                await Until(() => Model.Parameter.GetParameter("model") != null);

                DIContainer.IoTHubDevicesInstance().InitializeIoTHub();
                JObject answer = null;
                // Up to 30 tries, with a 500 ms pause after each failed post. Stops as soon as the
                // relayed answer has status 200. The 5 s method timeout keeps each try short.
                for (int i = 0; i < 30 && answer?["status"]?.Value<int>() != 200; i++)
                {
                    var response = await Cloud.PostAsJsonAsync($"/twins/{DeviceId}/methods", new { methodName = "GetSettings", payload = new { machineid = Id }, responseTimeoutInSeconds = 5 });
                    answer = response.IsSuccessStatusCode ? JObject.Parse(await response.Content.ReadAsStringAsync()) : null;
                    if (answer == null) { await Task.Delay(500); }
                }
                Assert.Equal(200, answer["status"].Value<int>());
            }

            public async Task DisposeAsync()
            {
                // The IoT Hub device is stopped first. SIM-0001 is then removed from both the
                // commander and the scheduler, but only if this fixture added it.
                await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
                if (_registered)
                {
                    await DIContainer.PrinterCommanderInstance().DeletePrinter(Id);
                    DIContainer.EventSchedulerInstance().DeletePrinter(Id);
                }
            }

            /// <summary>
            /// The handler's answer: the payload the hub relays back.
            /// </summary>
            public async Task<JObject> Call(string method, object payload)
            {
                // The hub may wait up to 90 s for the handler. The status checked is that of the
                // relayed method, and payload is the handler's JSON answer.
                var response = await Cloud.PostAsJsonAsync($"/twins/{DeviceId}/methods", new { methodName = method, payload, responseTimeoutInSeconds = 90 });
                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                Assert.Equal(200, answer["status"]?.Value<int>());
                return (JObject)answer["payload"];
            }

            /// <summary>
            /// The device twin's reported properties as the hub holds them at the time of the call.
            /// </summary>
            public async Task<JObject> Reported() =>
                (JObject)JObject.Parse(await Cloud.GetStringAsync($"/twins/{DeviceId}"))["properties"]["reported"];
        }

        private readonly AppFixture _app;
        private readonly Hub _hub;

        public DirectMethodTests(AppFixture app, Hub hub) => (_app, _hub) = (app, hub);

        private PrinterModel Model => _hub.Model;

        /// <summary>
        /// Polls every 100 ms for up to seconds, then asserts, so a condition still false at the
        /// end fails the test.
        /// </summary>
        private static async Task Until(Func<bool> done, int seconds = 20)
        {
            for (int i = 0; i < seconds * 10 && !done(); i++) { await Task.Delay(100); }
            Assert.True(done());
        }

        [Fact]
        public async Task DeviceTwinReportsThePcAndFollowsThePrinterList()
        {
            var reported = await _hub.Reported();
            Assert.Contains(Id, reported["machineid"].Values<string>());
            // companyid and id are both "user" here; pcname and username are this PC's, and
            // version is 3.
            Assert.Equal(("user", "user", Environment.MachineName, Environment.UserName, 3), (reported["companyid"].Value<string>(), reported["id"].Value<string>(),
                reported["pcname"].Value<string>(), reported["username"].Value<string>(), reported["version"].Value<int>()));
            Assert.True(DateTimeOffset.Parse(reported["expiration"].Value<string>()) > DateTimeOffset.Now.AddHours(1));

            // A printer added to the list is reported at the next check, once a minute.
            var commander = DIContainer.PrinterCommanderInstance();
            Assert.True(await commander.RegisterPrinter("SIM-0002", "1.0.0", IPAddress.Parse("127.0.0.3"), "StandInPrinter.dll"));
            try
            {
                // 75 tries a second apart leave room past the next check for the report to reach
                // the hub.
                for (int i = 0; i < 75 && !reported["machineid"].Values<string>().Contains("SIM-0002"); i++)
                {
                    await Task.Delay(1000);
                    reported = await _hub.Reported();
                }
                Assert.Contains("SIM-0002", reported["machineid"].Values<string>());
            }
            finally
            {
                // Removed even when an assert fails, so later tests find the printer list as
                // before.
                await commander.DeletePrinter("SIM-0002");
            }
        }

        [Fact]
        public async Task SettingsAndStatusesAreReadByPathPatchedAndKeptUnderTheCap()
        {
            int minutes = Random.Shared.Next(1, 60);
            // minutes is from 1 to 59. The patch names sleep in request, so the answer carries the
            // new sleep values under values.
            var patched = await _hub.Call("PatchSettings", new { machineid = Id, settings = new { sleep = new { minutes } }, request = new[] { "sleep" } });
            Assert.Equal((0, minutes), (patched["result"].Value<int>(), patched["values"]["sleep"]["minutes"].Value<int>()));
            // Paths are comma-separated, spaces allowed, and each one becomes a key of values.
            // sleep/minutes gives the patched value and ink/C the printer's 80. sleep/none, which
            // the printer lacks, comes back as JSON null rather than being left out.
            var read = await _hub.Call("GetSettings", new { machineid = Id, setting = "sleep/minutes, ink/C, sleep/none" });
            Assert.Equal((0, minutes, 80), (read["result"].Value<int>(), read["values"]["sleep/minutes"].Value<int>(), read["values"]["ink/C"].Value<int>()));
            Assert.Equal(JTokenType.Null, read["values"]["sleep/none"].Type);
            var statuses = await _hub.Call("GetStatuses", new { machineid = Id, status = "model,ipconfig/address" });
            Assert.Equal((0, "SV-100", "127.0.0.2"), (statuses["result"].Value<int>(), statuses["values"]["model"].Value<string>(), statuses["values"]["ipconfig/address"].Value<string>()));

            // The printer's own reason for a refused setting, kept when a later one would be taken.
            Assert.Equal(-2, (await _hub.Call("PatchSettings", new { machineid = Id, settings = new { model = "X", sleep = new { minutes } } }))["result"].Value<int>());

            // A value past 120 kB loses only its end in every answer that carries it.
            string big = string.Concat(Enumerable.Repeat("あいうえおかきくけこ", 13000));
            // big is 10 characters repeated 13000 times, so 130000 characters. At 3 bytes each in
            // UTF-8 that is 390000 bytes, far past the cap.
            try
            {
                var answers = new[]
                {
                    await _hub.Call("PatchSettings", new { machineid = Id, settings = new { language = big }, request = new[] { "language" } }),
                    await _hub.Call("GetSettings", new { machineid = Id, setting = "language" }),
                    await _hub.Call("GetStatuses", new { machineid = Id, status = "language" }),
                };
                foreach (var answer in answers)
                {
                    Assert.Equal(0, answer["result"].Value<int>());
                    // The compact JSON of the whole answer must land between 119000 and 120000
                    // bytes: the cut stops just under the cap.
                    Assert.InRange(Encoding.UTF8.GetByteCount(answer.ToString(Newtonsoft.Json.Formatting.None)), 119000, 120000);
                    // Assert.StartsWith takes the expected start first, so the answer's value must
                    // be a prefix of big: only the end was dropped.
                    Assert.StartsWith(answer["values"]["language"].Value<string>(), big);
                }
            }
            finally
            {
                // Puts language back to en even when an assert fails, so later answers stay small.
                Assert.Equal(0, (await _hub.Call("PatchSettings", new { machineid = Id, settings = new { language = "en" } }))["result"].Value<int>());
            }
        }

        [Fact]
        public async Task OperationsRemoteCommandsAndSVModeGoThroughThePrinterModel()
        {
            // operation is itself a JSON string inside the payload.
            Assert.Equal(0, (await _hub.Call("PostOperation", new { machineid = Id, operation = "{\"operation\":\"pause\"}" }))["result"].Value<int>());
            Assert.Equal("paused", (await _hub.Call("GetStatuses", new { machineid = Id, status = "state" }))["values"]["state"].Value<string>());
            Assert.Equal(0, (await _hub.Call("PostOperation", new { machineid = Id, operation = "{\"operation\":\"cancel\"}" }))["result"].Value<int>());
            // After cancel, the state is read straight from the PrinterModel, with no further
            // GetStatuses.
            Assert.Equal("idle", Model.Parameter.GetParameter("state").Value<string>());
            // An operation the printer does not know gives -3.
            Assert.Equal(-3, (await _hub.Call("PostOperation", new { machineid = Id, operation = "{\"operation\":\"fly\"}" }))["result"].Value<int>());

            // Four random bytes as eight hex digits, so the REQ below can only pass with this
            // run's value.
            string bytes = Convert.ToHexString(Guid.NewGuid().ToByteArray()[..4]);
            var set = await _hub.Call("PostRemoteCommand", new { machineid = Id, command_name = "SET:0101", argument = bytes });
            Assert.Equal((0, true, "SET:0101"), (set["result"].Value<int>(), set["values"]["command_result"].Value<bool>(), set["values"]["command_name"].Value<string>()));
            var req = await _hub.Call("PostRemoteCommand", new { machineid = Id, command_name = "REQ:0101", argument = "" });
            // REQ reads back what SET stored. cmd is the code without its REQ: prefix, and
            // argument is the hex set above.
            Assert.Equal((0, true, "0101", bytes), (req["result"].Value<int>(), req["values"]["command_result"].Value<bool>(), req["values"]["cmd"].Value<string>(), req["values"]["argument"].Value<string>()));
            // An answer past 120 kB loses only the end of its longest value.
            string many = new string('A', 122000);
            // 122000 ASCII characters are 122000 bytes, over the cap once they are read back.
            Assert.Equal(0, (await _hub.Call("PostRemoteCommand", new { machineid = Id, command_name = "SET:0101", argument = many }))["result"].Value<int>());
            var cut = await _hub.Call("PostRemoteCommand", new { machineid = Id, command_name = "REQ:0101", argument = "" });
            Assert.InRange(Encoding.UTF8.GetByteCount(cut.ToString(Newtonsoft.Json.Formatting.None)), 119000, 120000);
            Assert.StartsWith(cut["values"]["argument"].Value<string>(), many);

            // term is from 1 to 99. The answer echoes term and enable along with success.
            int term = Random.Shared.Next(1, 100);
            var svmode = await _hub.Call("SVModeProtect", new { machineid = Id, term, enable = true });
            Assert.Equal((true, term, true), (svmode["success"].Value<bool>(), svmode["term"].Value<int>(), svmode["enable"].Value<bool>()));
        }

        [Fact]
        public async Task NicknameAndConnectionSettingsChangeTheModel()
        {
            string nickname = "Printer " + Random.Shared.Next(1000);
            Assert.Equal(0, (await _hub.Call("PutNickname", new { machineid = Id, nickname }))["result"].Value<int>());
            // The handler changes the same PrinterModel the fixture holds.
            Assert.Equal(nickname, Model.Nickname);

            try
            {
                Assert.Equal(0, (await _hub.Call("UpdateConnectionSettings", new { machineid = Id, connectionsettings = "VIEWONLY" }))["result"].Value<int>());
                // VIEWONLY maps to OTHER and REGISTERED to INCHARGE in the model's connection
                // setting.
                Assert.Equal(PrinterConnectSettingsEnum.OTHER, Model.ConnectionSettings);
                Assert.Equal(0, (await _hub.Call("UpdateConnectionSettings", new { machineid = Id, connectionsettings = "REGISTERED" }))["result"].Value<int>());
                Assert.Equal(PrinterConnectSettingsEnum.INCHARGE, Model.ConnectionSettings);
            }
            finally
            {
                // Auto-reconnect is set back so later tests still reach the printer.
                await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(Model, PrinterConnectSettingsEnum.AutoReconnect, true);
            }
        }

        [Fact]
        public async Task PluginControlReportsToTheTwinAnswersItsOwnMethodAndIsToldOfTheSubscription()
        {
            var accessor = (BrivaVo.Common.Interface.ILocalResourceAccessor)DIContainer.Services.GetService(typeof(BrivaVo.Common.Interface.ILocalResourceAccessor));
            // Built on the UI dispatcher with the accessor and the model as its arguments. It is
            // dynamic because its type comes from the loaded plug-in.
            dynamic control = await _app.Window.Dispatcher.DispatchAsync(() => DIContainer.DLLManagerInstance().CreateSubModuleControl("StandInPrinter.dll", new object[] { accessor, Model }));
            Assert.NotNull(control);

            JObject reported = null;
            // The plug-in reports under standinprinters, keyed by machine ID; this polls up to 50
            // times, 100 ms apart.
            for (int i = 0; i < 50 && reported?["standinprinters"]?[Id] == null; i++) { await Task.Delay(100); reported = await _hub.Reported(); }
            Assert.Equal("SV-100", reported["standinprinters"][Id]["model"].Value<string>());
            // The plug-in's own method is named StandInPrinter.<machine ID>, and its menu must
            // match what the control itself gives.
            var own = await _hub.Call("StandInPrinter." + Id, new { });
            Assert.Equal((Id, (string)control.GetMenuString()), (own["machineid"].Value<string>(), own["menu"].Value<string>()));

            // The hub fetches the plan, tells every plug-in module and keeps it.
            await using var plan = await CloudStandInTests.PaidPlan.Give();
            var account = DIContainer.AccountManagerInstance();
            // Set to none first, so a standard plan afterwards can only come from PutSubscription
            // fetching the plan billing now gives.
            account.SubscriptionPlan = new JObject { ["plan"] = "none" };
            // Needs a result of at least 1; the account and the control must then both hold
            // standard.
            Assert.True((await _hub.Call("PutSubscription", new { }))["result"].Value<int>() >= 1);
            Assert.Equal("standard", account.SubscriptionPlan["plan"].Value<string>());
            Assert.Equal("standard", ((JObject)control.Subscription)["plan"].Value<string>());
        }

        [Fact]
        public async Task LocalDataIsZippedIntoTheShareAndSpotUploadsReachThePrinter()
        {
            // The folder holding the files the cloud and printer processes write: the share, the
            // printer log and printers.json.
            string data = Environment.GetEnvironmentVariable("CONNECTHUB_STANDIN_DATA");
            // The SAS token is passed as given. The returned filename starts with the device ID
            // followed by an underscore.
            var uploaded = await _hub.Call("UploadLocalData", new { SASTOKEN = "sv=2025-11-05&sig=standin" });
            string name = uploaded["filename"].Value<string>();
            Assert.Equal((0, _hub.DeviceId), (uploaded["sucesscode"].Value<int>(), name.Split('_')[0]));
            // The upload lands as <name>.zip in the share's locallogs folder, with printers.json
            // under a folder of the same name.
            string zipPath = Path.Combine(data, "cloud", "fileshare", "locallogs", name + ".zip");
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                Assert.Contains(zip.Entries, e => e.FullName == name + "/printers.json");
            }
            // Deleted so that repeated runs do not pile up zips.
            File.Delete(zipPath);

            // The printer stand-in logs each service request it took and keeps the last one.
            int Served() => File.ReadAllLines(Path.Combine(data, "PrinterStandIn.log")).Count(l => l.Contains($"{Id} ui service_request -> ok"));
            // Each log line for a service request taken with ok counts once. Waiting for the count
            // to rise ties the check below to this call, not to an earlier one.
            foreach (var method in new[] { "UploadSpotParameter", "UploadSpotHistory" })
            {
                int before = Served();
                Assert.True((await _hub.Call(method, new { machineid = Id }))["result"].Value<bool>());
                await Until(() => Served() > before);
                // printers.json keeps the last service request per printer. Both methods leave
                // filetype spot, with the parameter body stored as a JSON string.
                var stored = JObject.Parse(File.ReadAllText(Path.Combine(data, "printers", "printers.json")))["printers"].First(p => p["machineid"].Value<string>() == Id)["servicerequest"];
                var body = JObject.Parse(stored["value"]["value"]["parameterbody"].Value<string>());
                Assert.Equal(("spot", Id, "SV-100"), (stored["value"]["filetype"].Value<string>(), body["MachineID"].Value<string>(), body["model"].Value<string>()));
            }
        }
    }
}
