using System.Net;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// The app's cloud calls against the cloud stand-in that stubs/standin.sh starts (README).
    /// </summary>
    [Collection("App")]
    public class CloudStandInTests
    {
        public const string User = "user@example.com";
        public const string Password = "Passw0rd!";

        public static string CloudUrl => Environment.GetEnvironmentVariable(CloudAddress.SETTING)
            ?? throw new InvalidOperationException("Run the tests through stubs/standin.sh, as the README says.");

        /// <summary>
        /// The app's account signed in; gives the app's D2C call.
        /// </summary>
        public static async Task<Func<JObject, Task<JObject>>> SignedIn()
        {
            var account = DIContainer.AccountManagerInstance();
            if (!account.IsSignIn)
            {
                account.SetSigninInfo(User, Password);
                Assert.True(await account.SignIn(true));
            }
            return DIContainer.CloudUploaderInstance().D2CInvoke;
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

        [Fact]
        public async Task CloudApiRoundTrips()
        {
            await using var plan = await PaidPlan.Give();
            var d2c = await SignedIn();
            // A printer the app registers is uploaded to the cloud, and revoked there once deleted.
            var commander = DIContainer.PrinterCommanderInstance();
            var id = "CLOUD-" + Guid.NewGuid().ToString("N")[..8];
            Assert.True(await commander.RegisterPrinter(id, "1.0", IPAddress.Loopback, "StandInPrinter.dll"));
            Assert.Equal(1, await MachineInfo.CheckMachineStatus(id, d2c));
            Assert.True(await commander.DeletePrinter(id));
            Assert.Equal(0, await MachineInfo.CheckMachineStatus(id, d2c));
            Assert.Equal("standard", (await UserInfo.CheckSubscription(d2c))["plan"].ToString());

            Assert.True(await ConnectHubVersionChecker.CheckHubUpdate(d2c, new Version(3, 0, 0)));
            Assert.False(await ConnectHubVersionChecker.CheckHubUpdate(d2c, new Version(99, 0, 0)));
        }
    }
}
