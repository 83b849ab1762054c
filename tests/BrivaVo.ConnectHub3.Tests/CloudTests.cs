/*
 * Checks, without going through the hub, how the app's cloud helpers read the answers of a D2C
 * call and which codes its direct-method handlers give. Answer builds a fake D2C call that
 * DllFunctions is given in place of the real one. Run builds a MethodRequest and calls a handler
 * directly, as the device client would. Being in the "App" collection, it runs after the app
 * fixture has started the host that DIContainer's services need.
 */
using System.Text;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions;
using BrivaVo.ConnectHub3.Maui.Models;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    [Collection("App")]
    public class CloudTests
    {
        /// <summary>
        /// Each request is appended to asked so a test can check what was sent. The reply's
        /// statuscode follows result, and content goes in as text through ToString, so a JArray
        /// arrives as JSON and a string such as "&lt;html&gt;" arrives as it is.
        /// </summary>
        private static Func<JObject, Task<JObject>> Answer(List<JObject> asked, bool result, object content)
        {
            return message =>
            {
                asked.Add(message);
                return Task.FromResult(new JObject { ["result"] = result, ["statuscode"] = result ? "OK" : "NotFound", ["content"] = content.ToString() });
            };
        }

        [Fact]
        public async Task DllFunctionsReadVersionAndBinaryAnswers()
        {
            var asked = new List<JObject>();
            // notes.txt is left out of the request and Tool.app is asked for as Tool.app.zip; the
            // answer's Tool.app.zip then comes back under the asked name Tool.app.
            var versions = await DllFunctions.GetSeriesDllVersions(new HashSet<string> { "Printer.dll", "Tool.app", "notes.txt" }, "1-0-0-maccatalyst",
                Answer(asked, true, new JArray { new JObject { ["filename"] = "Printer.dll", ["version"] = "1.2.3.4" }, new JObject { ["filename"] = "Tool.app.zip", ["version"] = "2.0" } }));
            Assert.Equal("dlls/series/1-0-0-maccatalyst/file/version", asked[0]["endpoint"].Value<string>());
            // The names come from a HashSet joined with commas, so their order is not fixed: they
            // are compared as a set.
            Assert.Equal(new HashSet<string> { "Printer.dll", "Tool.app.zip" }, asked[0]["param"]["filenames"].Value<string>().Split(',').ToHashSet());
            Assert.Equal(new[] { "Printer.dll", "Tool.app" }, versions.Select(v => v.FileName));

            var folder = Directory.CreateTempSubdirectory("connecthub-tests").FullName;
            // The answer's base64 binary is decoded and written under its file name in folder:
            // here the three bytes 7, 8, 9.
            Assert.True(await DllFunctions.DownloadSeriesDlls(new HashSet<string> { "Printer.dll" }, "1-0-0", folder,
                Answer(asked, true, new JArray { new JObject { ["filename"] = "Printer.dll", ["binary"] = Convert.ToBase64String(new byte[] { 7, 8, 9 }) } })));
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(Path.Combine(folder, "Printer.dll")));

            // A refused answer or one whose content is not the list: nothing.
            Assert.Empty(await DllFunctions.GetSeriesDllVersions(new HashSet<string> { "Printer.dll" }, "s", Answer(asked, false, "[]")));
            // Content that is not a JSON list gives an empty result, not an exception.
            Assert.Empty(await DllFunctions.GetSeriesDllVersions(new HashSet<string> { "Printer.dll" }, "s", Answer(asked, true, "<html>")));
            Assert.False(await DllFunctions.DownloadSeriesDlls(new HashSet<string> { "Printer.dll" }, "s", folder, Answer(asked, false, "[]")));
        }

        private static async Task<JObject> Run(IIoTHubDevicesFunction function, string body)
        {
            // The method name is the handler's class name, and a null body gives a request with no
            // data. Status 200 is expected even for a refusal: the handler's codes are in the JSON
            // result.
            var response = await function.Run(new MethodRequest(function.GetType().Name, body == null ? null : Encoding.UTF8.GetBytes(body)), null);
            Assert.Equal(200, response.Status);
            return JObject.Parse(Encoding.UTF8.GetString(response.Result));
        }

        [Fact]
        public async Task DirectMethodsAnswerTheirCodesForAMissingPrinterAndBadInput()
        {
            // The app's own, with no printer X9.
            var init = (IIoTHubDevicesInitializer)DIContainer.Services.GetService(typeof(IIoTHubDevicesInitializer));
            // X9 is no registered printer. This payload carries the fields the handlers below
            // read, while the payloads with machineid alone give other codes: -2 instead of -3 for
            // PatchSettings, and -1 instead of -5 for PostRemoteCommand.
            const string unknown = "{\"machineid\":\"X9\",\"setting\":\"a\",\"status\":\"a\",\"settings\":{\"a\":1},\"operation\":\"{}\",\"command_name\":\"c\",\"term\":1,\"enable\":true,\"connectionsettings\":\"REGISTERED\",\"nickname\":\"n\"}";

            Assert.Equal(-2, (await Run(new GetSettings(init), unknown))["result"].Value<int>());
            Assert.Equal(-2, (await Run(new GetSettings(init), "not json"))["result"].Value<int>());
            Assert.Equal(-2, (await Run(new GetStatuses(init), unknown))["result"].Value<int>());
            Assert.Equal(-3, (await Run(new PatchSettings(init), unknown))["result"].Value<int>());
            Assert.Equal(-2, (await Run(new PatchSettings(init), "{\"machineid\":\"X9\"}"))["result"].Value<int>());
            Assert.Equal(-4, (await Run(new PostOperation(init), unknown))["result"].Value<int>());
            Assert.Equal(-5, (await Run(new PostRemoteCommand(init), unknown))["result"].Value<int>());
            Assert.Equal(-1, (await Run(new PostRemoteCommand(init), "{\"machineid\":\"X9\"}"))["result"].Value<int>());
            // SVModeProtect gives its code under reason, UploadSpotParameter a bool result, and
            // UploadLocalData, built with the PC name PC1, a sucesscode.
            Assert.Equal(-255, (await Run(new SVModeProtect(init), unknown))["reason"].Value<int>());
            Assert.Equal(-255, (await Run(new SVModeProtect(init), "{\"machineid\":\"X9\"}"))["reason"].Value<int>());
            Assert.Equal(-2, (await Run(new UpdateConnectionSettings(init), unknown))["result"].Value<int>());
            Assert.False((await Run(new UploadSpotParameter(init), unknown))["result"].Value<bool>());
            Assert.Equal(-1, (await Run(new UploadLocalData(init, "PC1"), unknown))["sucesscode"].Value<int>());
        }
    }
}
