using System.Collections.Concurrent;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using MauiHost;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class AppStartTests
    {
        [Fact]
        public async Task AppStartsToTheSplashWhichAsksForSignInThenGoesOnToTheEnd()
        {
            _ = CloudStandInTests.CloudUrl;
            var appData = Path.Combine(Path.GetTempPath(), "connecthub-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(appData);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", appData);
            // The cloud serves this test assembly as a default plug-in.
            var defaults = Path.Combine(Environment.GetEnvironmentVariable("CONNECTHUB_STANDIN_DATA"), "cloud", "dlls", "default", "defaultdll2");
            File.Copy(typeof(AppStartTests).Assembly.Location, Path.Combine(defaults, "DefaultTest.dll"), true);
            var log = new ConcurrentQueue<string>();
            Host.Logged += log.Enqueue;

            var window = Host.Start();

            // No one signed in on this machine yet: the splash stops there.
            VmSplashContent splash = null;
            for (int i = 0; i < 100 && (splash?.Message ?? string.Empty) != "No signin..."; i++)
            {
                await Task.Delay(100);
                splash = (window.Page as Shell)?.CurrentPage?.BindingContext as VmSplashContent;
            }
            Assert.Contains("[page] SplashContent (//SplashContent)", log);
            Assert.Equal("No signin...", splash?.Message);
            Assert.StartsWith("Ver. 3.0.", splash.Version);

            // Once signed in, the start goes on to its end and brings the default plug-ins.
            var account = DIContainer.AccountManagerInstance();
            account.SetSigninInfo(CloudStandInTests.User, CloudStandInTests.Password);
            Assert.True(await account.SignIn(true));
            var scheduler = DIContainer.EventSchedulerInstance();
            Assert.True(await scheduler.SplashProcess(true));
            Assert.Equal(EventScheduler.SplashProcessStage.FINISH, scheduler.SplashStage);
            Assert.True(File.Exists(Path.Combine(appData, "BrivaVo Connect", "dlls", "DefaultTest.dll")));
            Assert.Equal("standard", account.SubscriptionPlan["plan"]?.ToString());
        }
    }
}
