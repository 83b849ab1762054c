using System.Net;
using System.Security.Cryptography;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Xaml.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// The "App" collection gives these tests the same AppFixture instance as the other classes in
    /// that collection.
    /// </summary>
    [Collection("App")]
    public class SettingsTests
    {
        private readonly AppFixture _app;

        public SettingsTests(AppFixture app) => _app = app;

        [Fact]
        public async Task EachSettingsScreenIsCreatedInTheRunningAppWithAllItsBindingsFound()
        {
            await CloudStandInTests.SignedIn();
            var commander = DIContainer.PrinterCommanderInstance();
            Assert.True(await commander.RegisterPrinter("SET-VIEW", "1.0", IPAddress.Parse("127.0.0.41"), "StandInPrinter.dll"));
            var model = commander.PrinterList["SET-VIEW"];
            // These values are expected to surface in VmSettingsView as the model name, serial
            // number and firmware version.
            model.Parameter.SetParameters(new JObject { ["model"] = "SV-100", ["serial"] = "SN0001", ["firmware"] = "1.0.0", ["state"] = "idle" });
            // A binding whose path the view model lacks is reported only with MAUI's diagnostics on.
            var failures = new List<string>();
            // Binding failures can be raised from other threads, so the list is locked. The
            // message is a format string filled from MessageArgs.
            EventHandler<BindingBaseErrorEventArgs> failed = (s, e) => { lock (failures) { failures.Add(string.Format(e.Message, e.MessageArgs)); } };
            // The switch is turned on before any view is built, so that bindings resolved during
            // construction are reported.
            AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableDiagnostics", true);
            BindingDiagnostics.BindingFailed += failed;
            try
            {
                // MAUI views must be created on the dispatcher's thread, so all five are built
                // inside DispatchAsync.
                var views = await _app.Window.Dispatcher.DispatchAsync(() => new View[]
                {
                    new SettingContents(() => { }), new CheckNewWhatsNewWindow(ProductPages.WhatsNew),
                    new CheckUpdateWindow(() => { }), new RebootWarningWindow(() => { }), new SettingsView(model, () => { }),
                });
                // views[4] is the SettingsView, whose binding context is the view model built from
                // the registered printer.
                var settings = (VmSettingsView)views[4].BindingContext;
                Assert.Equal(("SV-100", "SN0001", "1.0.0", true), (settings.ModelName, settings.SerialNumber, settings.FirmwareVersion, settings.IsShowIpAddress));
            }
            finally
            {
                BindingDiagnostics.BindingFailed -= failed;
                AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableDiagnostics", false);
                // The printer is removed even when an assertion fails, so later tests do not find
                // SET-VIEW already registered.
                await commander.DeletePrinter("SET-VIEW");
            }
            // Checked after the finally block, so the switch, the handler and the printer are
            // already cleaned up.
            Assert.Empty(failures);
        }

        [Fact]
        public async Task ThemeIsStoredAndAppliedToTheApp()
        {
            // Theme changes touch Application.Current, so the whole test runs on the dispatcher.
            await _app.Window.Dispatcher.DispatchAsync(() =>
            {
                // Counts calls of the callback passed to the view model; the two theme commands
                // are expected to make two.
                int changed = 0;
                var vm = new VmGeneralSettingsContent(() => changed++);
                vm.Initialize();
                try
                {
                    vm.DarkThemeCommand.Execute(null);
                    // Choosing dark stores "Dark", applies AppTheme.Dark and gives the dark option
                    // the border colour #595959.
                    Assert.Equal(("Dark", AppTheme.Dark, (object)"#595959"), (Preferences.Default.Get("AppTheme", ""), Application.Current.UserAppTheme, vm.DarkThemeBorderColor));
                    vm.LightThemeCommand.Execute(null);
                    Assert.Equal(("Light", AppTheme.Light, (object)"#E2E2E2"), (Preferences.Default.Get("AppTheme", ""), Application.Current.UserAppTheme, vm.LightThemeBorderColor));
                    // Choosing light clears the dark option's border back to transparent.
                    Assert.Equal((object)Colors.Transparent, vm.DarkThemeBorderColor);
                    Assert.Equal(2, changed);
                }
                finally
                {
                    // Restores the default theme and an unspecified app theme, so later tests see
                    // the app as it started.
                    vm.DefaultThemeCommand.Execute(null);
                    Application.Current.UserAppTheme = AppTheme.Unspecified;
                }
                Assert.Equal("Default", Preferences.Default.Get("AppTheme", ""));
            });
        }

        [Fact]
        public async Task WhatsNewToggleIsKeptAcrossAStart()
        {
            var scheduler = DIContainer.EventSchedulerInstance();
            // The app's start made the settings rows that the toggle updates.
            await _app.WaitFor(() => scheduler.SplashStage, s => s != EventScheduler.SplashProcessStage.INITIALIZE && s != EventScheduler.SplashProcessStage.LOAD_HUB_SETTINGS);
            var vm = new VmWhatsNewSettingsContent();
            vm.Initialize();
            // Flipping the current value lets the test see a change whichever value an earlier run
            // left stored.
            bool wanted = !vm.IsShowWhatsNewToggle;
            vm.IsShowWhatsNewToggle = wanted;
            await vm.SaveSettings();

            // Stored once the save has ended.
            var storage = DIContainer.SQLiteAccessorInstance();
            // A key of Type = "ShowWhatsNew" selects that row of HubSettingsTable. Its Value
            // column holds the bool as text, for example "True".
            var key = new ResourceList();
            key.Data.Add(new ResourceList.Resource { Title = "Type", DataType = "TEXT", Data = "ShowWhatsNew" });
            Assert.Equal(wanted.ToString(), (await storage.ReadData("HubSettingsTable", key)).Single().Data.Find(x => x.Title == "Value").Data as string);

            // A new start, offline.
            var restarted = new EventScheduler(new BrivaVo.ConnectHub3.WPF.Models.Initializer.EventSchedulerInitializer());
            // A second scheduler runs its own start, reading the stored setting afresh.
            Assert.True(await restarted.SplashProcess(false));
            Assert.Equal(wanted, restarted.IsCheckWhatsNew);
            var shown = new VmWhatsNewSettingsContent();
            shown.Initialize();
            Assert.Equal(wanted, shown.IsShowWhatsNewToggle);
        }

        [Fact]
        public async Task WhatsNewOpenedFromItsPopupIsRememberedByItsHash()
        {
            var page = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("CONNECTHUB_STANDIN_DATA"), "cloud", "whatsnew.html"));
            var vm = new VmCheckNewWhatsNewWindow(ProductPages.WhatsNew);
            // A throwaway Popup is passed as the command argument, since the popup itself is not
            // under test.
            await vm.YesClickedCommand.ExecuteAsync(new Popup());
            // The fixture logs the URL the app asks the browser to open instead of opening it.
            Assert.Contains($"[browser] {ProductPages.WhatsNew}", _app.Log);
            Assert.Equal(HashGenerator.GenerateHash(page), Preferences.Default.Get("WhatsNewHash", string.Empty));
        }

        [Fact]
        public async Task UpdateDownloadsTheInstallerFromTheCloudWithProgress()
        {
            // The stand-in serves the installer its hub.json names for this platform: a bigger one
            // for this test, so that the download takes steps.
            var cloud = Path.Combine(Environment.GetEnvironmentVariable("CONNECTHUB_STANDIN_DATA"), "cloud");
            var latest = JObject.Parse(File.ReadAllText(Path.Combine(cloud, "hub.json")))["latest"];
            // The installer name is picked per platform from hub.json's latest entry, so the test
            // reads the file the app is going to ask for.
            var name = (string)latest["installers"][OperatingSystem.IsWindows() ? "windows" : "maccatalyst"];
            var installer = Path.Combine(cloud, "downloads", name);
            // The served installer is kept in memory and written back in the finally block.
            var served = File.ReadAllBytes(installer);
            // 3 × 1024 × 1024 = 3,145,728 random bytes make the download large enough to report
            // several progress steps.
            var content = RandomNumberGenerator.GetBytes(3 * 1024 * 1024);
            File.WriteAllBytes(installer, content);
            try
            {
                // Version 3.0.0 is passed as the installed version; the check is expected to
                // report an update.
                Assert.True(await ConnectHubVersionChecker.CheckHubUpdate(await CloudStandInTests.SignedIn(), new Version(3, 0, 0)));

                bool closed = false;
                var vm = new VmCheckUpdateWindow(() => closed = true);
                vm.Initialize();
                Assert.Equal((string.Format(Resources.CheckUpdateWindow_LatestVersion, latest["version"]), true), (vm.LatestVersion, vm.IsEnabledExecuteButton));
                var progress = new List<double>();
                // Every ProgressValue change is recorded, so the sequence of steps can be checked
                // afterwards.
                vm.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(vm.ProgressValue)) { progress.Add(vm.ProgressValue); } };
                await vm.ExecuteCommand.ExecuteAsync(new Popup());

                // The launcher entry ends with the installer name, and slicing off the prefix
                // leaves the path of the downloaded file.
                var opened = _app.Log.Last(l => l.StartsWith("[launcher] ") && l.EndsWith(name))["[launcher] ".Length..];
                try
                {
                    Assert.Equal(content, File.ReadAllBytes(opened));
                }
                finally
                {
                    // The downloaded copy is deleted even if the byte comparison fails.
                    File.Delete(opened);
                }
                Assert.Contains(progress, p => p > 0 && p < 1);
                // Order() returns an ascending copy, so equality means the progress never went
                // backwards.
                Assert.Equal(progress.Order(), progress);
                Assert.Equal((1.0, true), (progress.Last(), vm.ProgressText.EndsWith("(100%)")));
                Assert.True(closed);
            }
            finally
            {
                File.WriteAllBytes(installer, served);
            }
        }

        [Fact]
        public async Task DeleteAsksFirstThenRemovesThePrinterFromTheHub()
        {
            await CloudStandInTests.SignedIn();
            var commander = DIContainer.PrinterCommanderInstance();
            // Eight hex digits of a new GUID give each run its own printer id.
            var id = "SET-" + Guid.NewGuid().ToString("N")[..8];
            Assert.True(await commander.RegisterPrinter(id, "1.0", IPAddress.Parse("127.0.0.42"), "StandInPrinter.dll"));

            var asked = new List<string>();
            bool answer = false, closed = false;
            // The alert callback is ignored. The confirm callback records each message and returns
            // whatever answer currently holds.
            var vm = new VmSettingsView(commander.PrinterList[id], () => closed = true, (title, message, button) => { }, (title, message, ok, cancel) =>
            {
                asked.Add(message);
                return Task.FromResult(answer);
            });
            await vm.DeletePrinterCommand.ExecuteAsync(null);
            // A declined confirmation leaves the printer registered and the view open.
            Assert.Equal((1, true, false), (asked.Count, commander.PrinterList.ContainsKey(id), closed));

            answer = true;
            await vm.DeletePrinterCommand.ExecuteAsync(null);
            Assert.Equal((2, false, true), (asked.Count, commander.PrinterList.ContainsKey(id), closed));
            // The removal must also reach printers.json in the app data folder.
            Assert.DoesNotContain(id, File.ReadAllText(Path.Combine(_app.AppData, "BrivaVo Connect", "printers.json")));
        }
    }
}
