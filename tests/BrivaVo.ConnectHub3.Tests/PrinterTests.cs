using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Models.Initializer;
using BrivaVo.ConnectHub3.WPF.Models.Initializer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// The hub's own classes against the printer stand-in and the plug-ins the cloud stand-in
    /// hands out (stubs/standin.sh).
    /// </summary>
    [Collection("App")]
    public class PrinterTests
    {
        private readonly AppFixture _app;

        public PrinterTests(AppFixture app) => _app = app;

        private static async Task SignedIn()
        {
            var account = DIContainer.AccountManagerInstance();
            if (!account.IsSignIn)
            {
                account.SetSigninInfo(CloudStandInTests.User, CloudStandInTests.Password);
                Assert.True(await account.SignIn(true));
            }
            Assert.True(await DIContainer.EventSchedulerInstance().SplashProcess(true));
        }

        private static JObject Request(RequestJsonModel.REQUEST_KEYS key, JObject value) =>
            JObject.FromObject(new RequestJsonModel { Key = key, Value = value });

        [Fact]
        public async Task SearchedPrinterIsRegisteredDrivenThroughTheSendQueueAndFoundAgainAfterARestart()
        {
            await SignedIn();
            var found = await DIContainer.DLLManagerInstance().EVLEBEXSearch(IPAddress.Parse("127.0.0.2"));
            Assert.Equal("SIM-0001", found["machineid"]?.ToString());
            var commander = DIContainer.PrinterCommanderInstance();
            Assert.True(await commander.RegisterPrinter("SIM-0001", found["version"].ToString(), IPAddress.Parse("127.0.0.2"), found["dllname"].ToString()));
            var model = commander.PrinterList["SIM-0001"];
            Assert.Equal("SV", model.PrinterType);
            // A plug-in that can't be had registers nothing; a request the plug-in doesn't take is refused.
            Assert.False(await commander.RegisterPrinter("M2", "1.0.0", IPAddress.Parse("127.0.0.32"), "Missing.dll"));
            Assert.False(model.Request(new JObject()));

            // Connecting makes the scheduler send Initialize and Sync: the printer's parameters arrive.
            Assert.True(await commander.RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.AutoReconnect, true));
            Assert.Equal("SV-100", await _app.WaitFor(() => model.Parameter.GetParameter("model")?.ToString(), m => m != null));

            // A setting goes out through the send queue and the printer's answer comes back.
            int minutes = Random.Shared.Next(1, 60);
            var answered = new TaskCompletionSource<bool>();
            Assert.True(model.Request(Request(RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND, new JObject { ["type"] = "UI_COMMAND", ["argument"] = new JObject { ["key"] = "sleep", ["value"] = new JObject { ["minutes"] = minutes } } }),
                (ok, details) => answered.TrySetResult(ok)));
            Assert.True(await answered.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(minutes, model.Parameter.GetParameter("sleep")["minutes"].Value<int>());
            // The queue sets the state once the reply has been handed on.
            Assert.Equal(PrinterConnectStatusEnum.Online, await _app.WaitFor(() => model.ConnectionStatus, s => s == PrinterConnectStatusEnum.Online));
            // A refused setting reports the printer's reason.
            var refused = new TaskCompletionSource<JObject>();
            model.Request(Request(RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND, new JObject { ["type"] = "UI_COMMAND", ["argument"] = new JObject { ["key"] = "model", ["value"] = "X" } }),
                (ok, details) => refused.TrySetResult(ok ? null : details));
            Assert.Equal(-2, (await refused.Task.WaitAsync(TimeSpan.FromSeconds(10)))["reason"].Value<int>());

            // A new start: the list in memory is gone, the stored one stays. The scheduler a start
            // makes restores the printer and sets it up as at registration.
            Assert.True(commander.PrinterList.Remove("SIM-0001"));
            Assert.True(await new EventScheduler(new EventSchedulerInitializer()).SplashProcess(true));
            var restored = commander.PrinterList["SIM-0001"];
            Assert.Equal(IPAddress.Parse("127.0.0.2"), restored.GetPort());
            Assert.Equal("SV-100", await _app.WaitFor(() => restored.Parameter.GetParameter("model")?.ToString(), m => m != null));
            // A printer marked lost is Online again once it answers.
            restored.ConnectionStatus = PrinterConnectStatusEnum.CLOSE;
            answered = new TaskCompletionSource<bool>();
            Assert.True(restored.Request(Request(RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND, new JObject { ["type"] = "UI_COMMAND", ["argument"] = new JObject { ["key"] = "sleep", ["value"] = new JObject { ["minutes"] = minutes } } }),
                (ok, details) => answered.TrySetResult(ok)));
            Assert.True(await answered.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(PrinterConnectStatusEnum.Online, await _app.WaitFor(() => restored.ConnectionStatus, s => s == PrinterConnectStatusEnum.Online));
        }

        [Fact]
        public async Task PeriodicSearchTakesTheAddressFromAPrinterThatLostIt()
        {
            // The printers the search finds at 127.0.0.2 and .3 are not in the list; two others hold those addresses.
            await SignedIn();
            var commander = DIContainer.PrinterCommanderInstance();
            foreach (var machineid in new[] { "SIM-0001", "SIM-0002" })
            {
                await commander.DeletePrinter(machineid);
                DIContainer.EventSchedulerInstance().DeletePrinter(machineid);
            }
            Assert.True(await commander.RegisterPrinter("GHOST", "1.0", IPAddress.Parse("127.0.0.2"), "StandInPrinter.dll"));
            Assert.True(await commander.RegisterPrinter("IDLE", "1.0", IPAddress.Parse("127.0.0.3"), "StandInPrinter.dll"));
            commander.PrinterList["GHOST"].ConnectionStatus = PrinterConnectStatusEnum.Online;

            try
            {
                // Offline start: at its end the periodic search runs at once.
                Assert.True(await new EventScheduler(new EventSchedulerInitializer()).SplashProcess(false));
                var zero = new IPAddress(new byte[4]);
                await _app.WaitFor(() => commander.PrinterList["IDLE"].GetPort(), port => Equals(port, zero));

                Assert.Equal((zero, PrinterConnectStatusEnum.CLOSE), (commander.PrinterList["GHOST"].GetPort(), commander.PrinterList["GHOST"].ConnectionStatus));
                Assert.Equal((zero, PrinterConnectStatusEnum.NONE), (commander.PrinterList["IDLE"].GetPort(), commander.PrinterList["IDLE"].ConnectionStatus));
            }
            finally
            {
                await commander.DeletePrinter("GHOST");
                await commander.DeletePrinter("IDLE");
            }
        }
    }
}
