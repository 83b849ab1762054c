using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Commander;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class CommanderTests
    {
        [Fact]
        public async Task RegisteredPrinterIsUploadedStoredAndRestoredAtTheNextStart()
        {
            var host = new TestHost();
            var asked = new List<JObject>();
            host.D2C = message => { asked.Add(message); return Task.FromResult(new JObject { ["result"] = true, ["statuscode"] = "OK", ["content"] = "{}" }); };

            Assert.True(await host.Commander.RegisterPrinter("M1", "1.0.0", IPAddress.Parse("127.0.0.31"), "TestPrinter.dll"));
            Assert.False(await host.Commander.RegisterPrinter("M2", "1.0.0", IPAddress.Parse("127.0.0.32"), "Missing.dll"));
            var model = host.Commander.PrinterList["M1"];
            Assert.IsType<TestPrinterModel>(model);
            Assert.Equal("printers/machines/M1", asked.Single()["endpoint"].Value<string>());
            Assert.Equal("TESTPRINTER", asked.Single()["param"]["machinetype"].Value<string>());

            // The model puts its requests on the machine's queue.
            Assert.True(model.Request(new JObject { ["value"] = new JObject { ["cmd"] = 2 } }));
            Assert.Equal("remote", host.Sent.Single().protcol);

            Assert.True(await host.Commander.RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.AutoReconnect, true));
            Assert.Equal(PrinterConnectSettingsEnum.METHOD_TCP, model.ConnectionSettings);

            host.Commander = new PrinterCommander(host);
            Assert.True(await host.Commander.Initialize());
            Assert.Equal(IPAddress.Parse("127.0.0.31"), host.Commander.PrinterList["M1"].GetPort());

            Assert.True(await host.Commander.DeletePrinter("M1"));
            Assert.Equal("printers/machines/M1/revoke", asked.Last()["endpoint"].Value<string>());
            host.Commander = new PrinterCommander(host);
            Assert.True(await host.Commander.Initialize());
            Assert.Empty(host.Commander.PrinterList);
        }
    }
}
