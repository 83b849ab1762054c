using System.Net;
using System.Net.Http.Json;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Utility;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// Against the cloud stand-in that stubs/standin.sh starts (README). In the app's collection,
    /// as its IoT Hub device (DirectMethodTests) has the same device ID as the one tested here.
    /// </summary>
    [Collection("App")]
    public class CloudStandInTests
    {
        public const string User = "user@example.com";
        public const string Password = "Passw0rd!";

        public static string CloudUrl => Environment.GetEnvironmentVariable(CloudAddress.SETTING)
            ?? throw new InvalidOperationException("Run the tests through stubs/standin.sh, as the README says.");

        public static IHttpClientFactory Clients()
        {
            var services = new ServiceCollection();
            services.AddHttpClient("D2C", c => c.BaseAddress = new Uri(CloudAddress.Resolve("https://api.cloud.example/d2c-hub/prod/")));
            services.AddHttpClient("CheckConnection", c => c.BaseAddress = new Uri(CloudAddress.Resolve("https://clients3.google.com/generate_204")));
            return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        }

        /// <summary>
        /// A paid plan the stand-in's billing gives the user (who has none) until disposed.
        /// </summary>
        public sealed class PaidPlan : IAsyncDisposable
        {
            public static async Task<PaidPlan> Give()
            {
                await Put(new JObject { ["plan"] = "standard" });
                return new PaidPlan();
            }

            public async ValueTask DisposeAsync() => await Put(new JObject());

            private static async Task Put(JObject plan)
            {
                using var cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
                (await cloud.PutAsync($"/billing/users/{User}/plan", new StringContent(plan.ToString(), System.Text.Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            }
        }

        private static async Task<TestHost> SignedIn()
        {
            _ = CloudUrl;
            var host = new TestHost();
            host.Account = new AzureAccountManager(host);
            host.Account.SetSigninInfo(User, Password);
            Assert.True(await host.Account.SignIn(true));
            host.D2C = new CloudUploader(host.Account, Clients()).D2CInvoke;
            return host;
        }

        [Fact]
        public async Task AccountSignsInWithTheStoredIdAndPasswordAndRefusesAWrongOne()
        {
            _ = CloudUrl;
            var host = new TestHost();
            var account = new AzureAccountManager(host);
            account.SetSigninInfo(User, "wrong");
            Assert.False(await account.SignIn(true));
            Assert.False(account.IsSignIn);

            account.SetSigninInfo(User, Password);
            Assert.True(await account.SignIn(true));
            var company = await account.CompanyContext();
            Assert.Equal(("user", "Example Company", User), (company.CompanyIdentifier, company.CompanyName, company.EmailAddress));
            Assert.False(string.IsNullOrEmpty(await account.AccessToken()));
            // The sign-in stored the ID and the encrypted password.
            var stored = await host.Accessor.ReadData("SigninInfo", new BrivaVo.Common.Interface.ResourceList());
            Assert.Equal(User, stored.Single().Data.Find(x => x.Title == "ID").Data);
        }

        [Fact]
        public async Task CloudApiRoundTrips()
        {
            await using var plan = await PaidPlan.Give();
            var host = await SignedIn();
            var model = new TestPrinterModel("CLOUD-" + Guid.NewGuid().ToString("N")[..8], "1.0", IPAddress.Loopback, _ => true, null, null);

            Assert.True(await MachineInfo.UploadMachineInfo(model, host.D2C));
            Assert.Equal(1, await MachineInfo.CheckMachineStatus(model.MachineID, host.D2C));
            Assert.Empty((await MachineInfo.GetNickname(new List<string> { model.MachineID }, host.D2C)).Where(n => !string.IsNullOrEmpty(n.Nickname)));
            Assert.True(await MachineInfo.RevokeCompanyID(model.MachineID, host.D2C));
            Assert.Equal("standard", (await UserInfo.CheckSubscription(host.D2C))["plan"].ToString());

            Assert.True(await ConnectHubVersionChecker.CheckHubUpdate(host.D2C, new Version(3, 0, 0)));
            Assert.False(await ConnectHubVersionChecker.CheckHubUpdate(host.D2C, new Version(99, 0, 0)));
            Assert.StartsWith(CloudUrl, ConnectHubVersionChecker.ConnectHubInstallerUrl.ToString());
        }

        [Fact]
        public async Task SplashReachesFinishOnceSignedIn()
        {
            await using var plan = await PaidPlan.Give();
            var host = await SignedIn();
            var scheduler = new BrivaVo.ConnectHub3.Core.Scheduler.EventScheduler(host);
            Assert.True(await scheduler.SplashProcess(true));
            Assert.Equal(BrivaVo.ConnectHub3.Core.Scheduler.EventScheduler.SplashProcessStage.FINISH, scheduler.SplashStage);
            Assert.Equal("standard", host.Account.SubscriptionPlan["plan"]?.ToString());
            Assert.False(string.IsNullOrEmpty(host.Account.GetSendGridAPIKey()));
        }
    }
}
