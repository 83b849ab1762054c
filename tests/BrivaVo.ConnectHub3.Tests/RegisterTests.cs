/*
 * Tests printer registration through VmRegisterPrinterView against printers at loopback addresses
 * and a USB device directory. They also check that the register view and its popups build in the
 * running app with no binding failures. Each instance records the view model's alerts and its
 * close callback. It also keeps the machine ids handed to SignedInWithout, so DisposeAsync
 * unregisters them after the test. SignedInWithout signs in if needed, runs the splash process and
 * first removes those printers, so each test starts without them whatever ran before.
 */
using System.Net;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using BrivaVo.ConnectHub3.Maui.Views.Dictionary;
using Microsoft.Maui.Controls.Xaml.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;
using CandidatePrinter = BrivaVo.ConnectHub3.Maui.ViewModels.VmAutoSearchDevicePopup.CandidatePrinter;

namespace BrivaVo.ConnectHub3.Tests
{
    /// <summary>
    /// Registering printers from the app, through the register view's model, against the printer
    /// stand-in.
    /// </summary>
    [Collection("App")]
    public class RegisterTests : IAsyncLifetime
    {
        private readonly AppFixture _app;
        /// <summary>
        /// Alert messages in the order the view model raised them; tests compare them with the
        /// expected resource texts.
        /// </summary>
        private readonly List<string> _alerts = new();
        /// <summary>
        /// Set by the close callback; tests read it to tell whether the view would have closed.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Empty until SignedInWithout runs, so cleanup does nothing for tests that never call it.
        /// </summary>
        private string[] _printers = Array.Empty<string>();

        public RegisterTests(AppFixture app) => _app = app;

        /// <summary>
        /// Each call makes a new view model wired to this instance's close flag and alert list; the
        /// alert callback keeps only the message.
        /// </summary>
        private VmRegisterPrinterView View() => new VmRegisterPrinterView(() => _closed = true, (title, message, button) => _alerts.Add(message));

        /// <summary>
        /// Nothing needs setting up here; all the work is in DisposeAsync.
        /// </summary>
        public Task InitializeAsync() => Task.CompletedTask;

        /// <summary>
        /// The printers a test registers are removed again, as the settings view removes one: the
        /// app's scheduler drives a printer only when it is added anew, not registered over another.
        /// </summary>
        public async Task DisposeAsync()
        {
            foreach (var machineid in _printers)
            {
                await Unregister(machineid);
            }
        }

        /// <summary>
        /// Removes the printer from the commander, then from the event scheduler.
        /// </summary>
        private static async Task Unregister(string machineid)
        {
            await DIContainer.PrinterCommanderInstance().DeletePrinter(machineid);
            DIContainer.EventSchedulerInstance().DeletePrinter(machineid);
        }

        /// <summary>
        /// Signed in, with none of these printers registered (another test may have).
        /// </summary>
        private async Task SignedInWithout(params string[] machineids)
        {
            // Stored before anything else can fail, so DisposeAsync still removes these printers.
            _printers = machineids;
            var account = DIContainer.AccountManagerInstance();
            if (!account.IsSignIn)
            {
                account.SetSigninInfo(CloudStandInTests.User, CloudStandInTests.Password);
                Assert.True(await account.SignIn(true));
            }
            Assert.True(await DIContainer.EventSchedulerInstance().SplashProcess(true));
            foreach (var machineid in machineids)
            {
                await Unregister(machineid);
            }
        }

        [Fact]
        public async Task RegisterViewAndItsPopupsAreCreatedInTheRunningAppWithAllTheirBindingsFound()
        {
            var failures = new List<string>();
            // Each failure message is formatted with its arguments and added under a lock.
            EventHandler<BindingBaseErrorEventArgs> failed = (s, e) => { lock (failures) { failures.Add(string.Format(e.Message, e.MessageArgs)); } };
            // The switch is on only for this test and is reset in finally, so other tests run
            // without it.
            AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableDiagnostics", true);
            BindingDiagnostics.BindingFailed += failed;
            try
            {
                // All the views are built on the UI dispatcher, as the page work in the other
                // tests is.
                await _app.Window.Dispatcher.DispatchAsync(() =>
                {
                    var view = new RegisterPrinterView(() => { });
                    // A candidate row and a driver row bind as well.
                    ((VmRegisterPrinterView)view.BindingContext).CandidatePrinterList.Add(new CandidatePrinter("ROW-1", "1.0.0", "StandInPrinter.dll", "127.0.0.9"));
                    // A label reading ROW-1 shows that the candidate row template was applied to
                    // the added item.
                    Assert.Contains(view.GetVisualTreeDescendants(), e => e is Label { Text: "ROW-1" });
                    // The placeholder must hold exactly one USB driver picker.
                    Assert.Single(view.FindByName<Layout>("usbDriverPickerPlaceholder").Children.OfType<USBDriverPicker>());
                    var drivers = new DirverDownloadWindow();
                    // The first driver's name must appear in the labels of the first templated
                    // item.
                    Assert.Contains(ProductPages.Drivers[0].Name, drivers.FindByName<ListView>("DriverItemList").TemplatedItems[0].GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text));
                    // The popup is only constructed; any binding failures that raises are
                    // collected.
                    _ = new AutoSearchDevicePopup(new List<CandidatePrinter> { new("ROW-2", "1.0.0", "StandInPrinter.dll", "127.0.0.9") });
                });
            }
            finally
            {
                BindingDiagnostics.BindingFailed -= failed;
                AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableDiagnostics", false);
            }
            // Checked after the handler is removed, so nothing more is added while the list is
            // read.
            Assert.Empty(failures);
        }

        [Fact]
        public async Task DriverLinkOpensItsPageWhichTheProductSiteServes()
        {
            var link = ProductPages.Drivers[0].Link;
            // The link counts as opened when the app log has a line for it.
            await _app.Window.Dispatcher.DispatchAsync(() => new DirverDownloadWindow().viewmodel.DriverList[0].OpenLinkCommand.Execute(null));
            Assert.True(await _app.WaitFor(() => _app.Log.Contains($"[browser] {link}"), opened => opened));
        }

        [Fact]
        public async Task PrinterFoundAtItsIPAddressIsRegistered()
        {
            await SignedInWithout("SIM-0002");
            var vm = View();
            vm.IPAddress = IPAddress.Parse("127.0.0.3");
            await vm.SearchPrinterByIPCommand.ExecuteAsync(null);
            Assert.Equal("SIM-0002", Assert.Single(vm.CandidatePrinterList).Machineid);
            await vm.RegisterPrinterCommand.ExecuteAsync(null);
            Assert.Equal(IPAddress.Parse("127.0.0.3"), DIContainer.PrinterCommanderInstance().PrinterList["SIM-0002"].GetPort());
            // A successful registration closes the view and raises no alerts.
            Assert.Equal((true, 0), (_closed, _alerts.Count));
        }

        [Fact]
        public async Task AnAddressWithNoPrinterShowsTheMessageAndNothingTickedStaysOpen()
        {
            await SignedInWithout();
            var vm = View();
            // Nothing answers at this address. The search raises the not-found alert and leaves
            // the list empty; registering with nothing ticked then raises the unselect alert and
            // keeps the view open.
            vm.IPAddress = IPAddress.Parse("127.0.0.9");
            await vm.SearchPrinterByIPCommand.ExecuteAsync(null);
            await vm.RegisterPrinterCommand.ExecuteAsync(null);
            Assert.Equal(new[] { Resources.SettingsView_NotFoundMsg, Resources.PrinterUnselectMsg }, _alerts);
            Assert.Equal((0, false), (vm.CandidatePrinterList.Count, _closed));
        }

        [Fact]
        public async Task AutoSearchFindsBothNetworkPrintersAndRegistersThoseTicked()
        {
            await SignedInWithout("SIM-0001", "SIM-0002");
            var vm = View();
            await vm.SearchPrinterByMDNS();
            // Only SIM- ids are kept, since other devices may answer the search too. The pairs are
            // sorted before the comparison.
            var found = vm.CandidatePrinterList.Where(p => p.Machineid.StartsWith("SIM-")).ToList();
            Assert.Equal(new[] { ("SIM-0001", "127.0.0.2"), ("SIM-0002", "127.0.0.3") }, found.Select(p => (p.Machineid, p.Port)).Order());
            // Only ticked candidates are registered, so both are ticked here.
            found.ForEach(p => p.IsCheck = true);
            await vm.RegisterPrinterCommand.ExecuteAsync(null);
            var printers = DIContainer.PrinterCommanderInstance().PrinterList;
            Assert.Equal((IPAddress.Parse("127.0.0.2"), IPAddress.Parse("127.0.0.3")), (printers["SIM-0001"].GetPort(), printers["SIM-0002"].GetPort()));
            Assert.True(_closed);
        }

        [Fact]
        public async Task PrinterBehindTheChosenUSBDriverIsRegistered()
        {
            await SignedInWithout("SIM-0003");
            var vm = View();
            // With the USB choice on, the driver is picked by name rather than by a fixed index.
            vm.USBRadioBtn = true;
            await vm.GetUSBDriverList();
            vm.SelectedDriverIndex = vm.USBDriverList.ToList().FindIndex(d => d.Name == "StandIn SV-300 Driver");
            await vm.RegisterPrinterCommand.ExecuteAsync(null);
            // The USB port is a path under CONNECTHUB_USB_DEVICES. If that variable is /tmp/usb,
            // SIM-0003's port is /tmp/usb/SIM-0003/lp.
            var lp = Path.Combine(Environment.GetEnvironmentVariable("CONNECTHUB_USB_DEVICES"), "SIM-0003", "lp");
            Assert.Equal(lp, DIContainer.PrinterCommanderInstance().PrinterList["SIM-0003"].GetPort());
            Assert.Equal((true, 0), (_closed, _alerts.Count));
        }

        [Fact]
        public async Task AutoFoundPopupOffersADeviceOnceAndNoRegisteredOne()
        {
            await SignedInWithout("SIM-0001");
            // SIM-0001 is registered first, so the search result below must leave it out.
            Assert.True(await DIContainer.PrinterCommanderInstance().RegisterPrinter("SIM-0001", "1.0.0", IPAddress.Parse("127.0.0.2"), "StandInPrinter.dll"));
            // AUTO- plus 8 hex digits of a new Guid gives an id that hasn't been offered before.
            var id = "AUTO-" + Guid.NewGuid().ToString("N")[..8];
            JObject Found(string machineid, string address) => new JObject { ["result"] = true, ["machineid"] = machineid, ["version"] = "1.0.0", ["dllname"] = "StandInPrinter.dll", ["ipaddress"] = address };
            var search = new JArray { Found(id, "127.0.0.30"), Found("SIM-0001", "127.0.0.2") };
            // Of the two results, only the unregistered device is offered.
            var offered = Assert.Single(VmAutoSearchDevicePopup.NewlyFoundDevices(search));
            Assert.Equal((id, "127.0.0.30"), (offered.Machineid, offered.Port));
            // The same search a second time offers nothing: the id is now kept in the scheduler's
            // AutoFoundDevices, which the next line checks.
            Assert.Empty(VmAutoSearchDevicePopup.NewlyFoundDevices(search));
            Assert.Contains(id, DIContainer.EventSchedulerInstance().AutoFoundDevices);
        }
    }
}
