using System.Collections.Concurrent;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using MauiHost;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    public class AppStartTests
    {
        [Fact]
        public async Task AppStartsToTheSplashWhichAsksAboutTheNetworkThenGoesOnOffline()
        {
            // No cloud answers here: the network check fails at once.
            Environment.SetEnvironmentVariable("CONNECTHUB_CLOUD_URL", "https://127.0.0.1:9");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "connecthub-tests", Guid.NewGuid().ToString("N")));
            var log = new ConcurrentQueue<string>();
            Host.Logged += log.Enqueue;
            var alerts = new ConcurrentQueue<string>();
            Host.AnswerAlert = alert => { alerts.Enqueue(alert.Title); return true; };   // OK: go on offline

            var window = Host.Start();

            VmSplashContent splash = null;
            for (int i = 0; i < 100 && (splash?.Message ?? string.Empty) != "Finish..."; i++)
            {
                await Task.Delay(100);
                splash = (window.Page as Shell)?.CurrentPage?.BindingContext as VmSplashContent;
            }
            Assert.Contains("[page] SplashContent (//SplashContent)", log);
            Assert.Equal(new[] { BrivaVo.ConnectHub3.Maui.Properties.Resources.Network }, alerts);
            Assert.Equal("Finish...", splash?.Message);
            Assert.StartsWith("Ver. 3.0.", splash.Version);
        }
    }
}
