/*
 * Drives the running app's main page through its VmMainPage view model. A shared setup signs in if
 * needed, runs the splash process and registers two printers at loopback addresses. The tests
 * filter the printer list by search text and pick a printer into the carousel. They follow one
 * row's labels as its model's nickname and state change. They pin a printer and check that a new
 * EventScheduler reads it back from the hub settings, and they sign out to the welcome page. UI
 * work is sent through the window's dispatcher, and the fixture's WaitFor waits for values that
 * change later.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using CommunityToolkit.Maui.Views;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    [Collection("App")]
    public class MainTests
    {
        private readonly AppFixture _app;

        public MainTests(AppFixture app) => _app = app;

        /// <summary>
        /// Signed in, two stand-in printers registered, on the main page.
        /// </summary>
        private async Task<VmMainPage> MainPage()
        {
            var account = DIContainer.AccountManagerInstance();
            // Tests share app state and may run in any order, so sign-in happens only when it
            // hasn't happened already.
            if (!account.IsSignIn)
            {
                account.SetSigninInfo(CloudStandInTests.User, CloudStandInTests.Password);
                Assert.True(await account.SignIn(true));
            }
            Assert.True(await DIContainer.EventSchedulerInstance().SplashProcess(true));
            var commander = DIContainer.PrinterCommanderInstance();
            foreach (var (id, address) in new[] { ("SIM-0001", "127.0.0.2"), ("SIM-0002", "127.0.0.3") })
            {
                // Only ids missing from PrinterList are registered, so repeated setups don't
                // register the same printer twice.
                if (!commander.PrinterList.ContainsKey(id))
                {
                    Assert.True(await commander.RegisterPrinter(id, "1.0.0", System.Net.IPAddress.Parse(address), "StandInPrinter.dll"));
                }
            }
            // Navigates to the main route and hands back that page's view model.
            return await _app.Show<VmMainPage>("//MainPage");
        }

        [Fact]
        public async Task PrinterListIsFilteredByTheSearchText()
        {
            var vm = await MainPage();
            // An empty search lists every printer. Ids are gathered from both the pinned and the
            // unpinned lists because another test may have pinned SIM-0001.
            await _app.Window.Dispatcher.DispatchAsync(() => vm.UpdatePrinterList(string.Empty));
            var all = vm.PrinterListForShowingPinned.Concat(vm.PrinterListForShowing).Select(p => p.Machineid).ToList();
            Assert.Contains("SIM-0001", all);
            Assert.Contains("SIM-0002", all);

            // "0002" is only part of the id, yet it leaves SIM-0002 alone across both lists.
            await _app.Window.Dispatcher.DispatchAsync(() => vm.UpdatePrinterList("0002"));
            Assert.Equal(new[] { "SIM-0002" }, vm.PrinterListForShowingPinned.Concat(vm.PrinterListForShowing).Select(p => p.Machineid));

            // A printer picked in the list shows its plug-in control in the carousel.
            await _app.Window.Dispatcher.DispatchAsync(() => vm.SelectPrinterCommand.Execute("SIM-0002"));
            // The carousel title changes after the command returns, so it is waited for rather
            // than read at once.
            Assert.Equal("SIM-0002", await _app.WaitFor(() => vm.CarouselTitle, t => t == "SIM-0002"));
            Assert.True(vm.IsCarouselView);
            // The empty filter is restored so later tests see the full list.
            await _app.Window.Dispatcher.DispatchAsync(() => vm.UpdatePrinterList(string.Empty));
        }

        [Fact]
        public async Task ListRowFollowsItsPrintersNicknameAndState()
        {
            var vm = await MainPage();
            var model = DIContainer.PrinterCommanderInstance().PrinterList["SIM-0001"];
            // The texts of SIM-0001's row on the main page.
            List<string> Row() => Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Label>().Where(l => l.BindingContext is MainPage.PrinterListItem { Machineid: "SIM-0001" }).Select(l => l.Text).ToList();
            // Builds a PUT_UI_COMMAND request whose argument names a single operation, the same
            // shape the cleanup below sends.
            RequestJsonModel Operation(string operation) => new RequestJsonModel { Key = RequestJsonModel.REQUEST_KEYS.PUT_UI_COMMAND, Value = new JObject { ["type"] = "UI_COMMAND", ["argument"] = new JObject { ["operation"] = operation } } };
            await _app.WaitFor(Row, row => row.Count > 0);
            // The random suffix makes the nickname differ from one left over by an earlier run.
            string nickname = "Front desk " + Random.Shared.Next(1000);
            try
            {
                // As the cloud's PutNickname names it, and as PostOperation pauses it.
                Assert.Contains(nickname, await _app.Window.Dispatcher.DispatchAsync(() => { model.Nickname = nickname; return Row(); }));
                Assert.True(model.Request(JObject.FromObject(Operation("pause"))));
                Assert.Contains("paused", await _app.WaitFor(Row, row => row.Contains("paused")));
            }
            finally
            {
                // Clearing the nickname and cancelling the pause leaves the row as other tests
                // expect it.
                model.Nickname = null;
                model.Request(JObject.FromObject(Operation("cancel")));
            }
        }

        [Fact]
        public async Task PinnedPrinterStaysPinnedAcrossAStart()
        {
            var vm = await MainPage();
            // Unpinning first makes the pin start from a known state, whichever test ran before.
            await _app.Window.Dispatcher.DispatchAsync(() => vm.UnpinCommand.Execute("SIM-0001"));
            await _app.Window.Dispatcher.DispatchAsync(() => vm.PinCommand.Execute("SIM-0001"));
            await _app.WaitFor(() => vm.PrinterListForShowingPinned.Select(p => p.Machineid).ToList(), pinned => pinned.Contains("SIM-0001"));
            Assert.Contains(vm.PrinterListForShowingPinned, p => p.Machineid == "SIM-0001");
            Assert.DoesNotContain(vm.PrinterListForShowing, p => p.Machineid == "SIM-0001");

            // The next start reads the pinned printers from the hub's settings (saved without waiting).
            var key = new BrivaVo.Common.Interface.ResourceList();
            key.Data.Add(new BrivaVo.Common.Interface.ResourceList.Resource { Title = "Type", Data = "PinnedPrinters" });
            // Polls the HubSettingsTable row whose Type is PinnedPrinters until its Value contains
            // SIM-0001. It tries at most 50 times, 100 ms apart, so about 5 s in all. If the value
            // never shows up, the loop simply ends and the assertion on the restarted scheduler
            // fails.
            for (int i = 0; i < 50 && !((await DIContainer.SQLiteAccessorInstance().ReadData("HubSettingsTable", key)).Single().Data.Find(x => x.Title == "Value").Data as string).Contains("SIM-0001"); i++)
            {
                await Task.Delay(100);
            }
            // A separate scheduler, started offline, stands for the next start. PinnedPrinters is
            // a comma-separated id list.
            var restarted = new EventScheduler(new BrivaVo.ConnectHub3.WPF.Models.Initializer.EventSchedulerInitializer());
            Assert.True(await restarted.SplashProcess(false));
            Assert.Contains("SIM-0001", restarted.PinnedPrinters.Split(','));
        }

        [Fact]
        public async Task SignOutGoesBackToTheWelcomePage()
        {
            var vm = await MainPage();
            // The auto-found popup, still waiting behind another one, goes with the sign-out.
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var ahead = new Popup();
            var found = new Popup();
            // Private members are reached by reflection: the popup in the auto-found field is made
            // the same object that gets queued.
            typeof(VmMainPage).GetField("_autoSearchPopup", flags).SetValue(vm, found);
            var show = (Action<Popup>)typeof(VmMainPage).GetField("ShowPopup", flags).GetValue(vm);
            // Both popups are shown in one dispatched call, so found waits behind ahead.
            await _app.Window.Dispatcher.DispatchAsync(() => { show(ahead); show(found); });
            Popup OnScreen() => (_app.Window.Navigation.ModalStack.LastOrDefault() as ContentPage)?.Content as Popup;
            // Any other popup that comes up on top is closed until ahead is the one on screen.
            Assert.Equal(ahead, await _app.WaitFor(() => { var p = OnScreen(); if (p != null && p != ahead) { p.Close(); } return p; }, p => p == ahead));

            await _app.Window.Dispatcher.DispatchAsync(() => vm.SignOutCommand.Execute(null));
            Assert.NotNull(await _app.WaitFor(() => (_app.Window.Page as Shell)?.CurrentPage?.BindingContext as VmWelcomePage, w => w != null));
            await _app.Window.Dispatcher.DispatchAsync(() => ahead.Close());
            // Once ahead closes, found must not appear: the wait is expected to end without a
            // match.
            Assert.NotEqual(found, await _app.WaitFor(OnScreen, p => p == found, 2));
            Assert.NotNull(await _app.WaitFor(() => _app.CurrentPage?.BindingContext as VmWelcomePage, w => w != null));
            // The account is signed out as well, not just the page changed.
            Assert.False(DIContainer.AccountManagerInstance().IsSignIn);
        }
    }
}
