using BrivaVo.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class CommonTests
    {
        [Fact]
        public void PrinterModelRoutesTheReplyToTheWaitingRequest()
        {
            var sent = new List<SocketCommand>();
            var model = new TestPrinterModel("M1", "1.0", "usb1", c => { sent.Add(c); return true; }, null, null);
            var results = new List<bool>();

            Assert.True(model.Request(new JObject { ["value"] = new JObject { ["cmd"] = 1 } }, (ok, details) => results.Add(ok)));
            Assert.False(model.Request(new JObject()));                       // not taken by the plug-in
            model.ProcessSocketCommand(new SocketCommand { protcol = "udp", data = new JObject { ["result"] = true } });
            Assert.Empty(results);                                            // other protocol: not the reply
            model.ProcessSocketCommand(new SocketCommand { protcol = "remote", data = new JObject { ["result"] = false } });

            Assert.Single(sent);
            Assert.Equal(new[] { false }, results);
            Assert.True(model.SetPort("usb2"));
            Assert.False(model.SetPort("usb2"));
        }
    }
}
