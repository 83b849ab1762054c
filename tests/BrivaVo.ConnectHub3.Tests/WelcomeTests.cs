/*
 * Tests sign-in. One test drives the welcome page and its sign-in popup in the running app to the
 * end of the start, then checks what the sign-in stored and downloaded. The other runs the popup's
 * view model alone, with entry text supplied through its GetEntryText event.
 */
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views;
using CommunityToolkit.Maui.Views;
using Xunit;

namespace BrivaVo.ConnectHub3.Tests
{
    [Collection("App")]
    public class WelcomeTests
    {
        private readonly AppFixture _app;

        public WelcomeTests(AppFixture app) => _app = app;

        [Fact]
        public async Task SignInThroughThePopupGoesOnToTheEndOfTheStart()
        {
            await using var plan = await CloudStandInTests.PaidPlan.Give();
            var welcome = await _app.Show<VmWelcomePage>("//WelcomePage");
            await _app.Window.Dispatcher.DispatchAsync(() => welcome.SignInClickedCommand.Execute(null));
            // Polls until the current page's content is the sign-in popup; a null result fails the
            // next assertion.
            var popup = await _app.WaitFor(() => (_app.CurrentPage as ContentPage)?.Content as SigninFlowPopup, p => p != null);
            Assert.NotNull(popup);

            await _app.Window.Dispatcher.DispatchAsync(() =>
            {
                // Text is set on the named Entry controls, and the Next command runs on the
                // dispatcher as a tap would.
                popup.FindByName<Entry>("mailaddress").Text = CloudStandInTests.User;
                popup.viewmodel.NextButtonCommand.Execute(null);
            });
            // The password entry becomes visible only after the address step succeeds, so the test
            // waits for it before typing.
            await _app.WaitFor(() => popup.viewmodel.PasswordVisibility, shown => shown);
            await _app.Window.Dispatcher.DispatchAsync(() =>
            {
                popup.FindByName<Entry>("password").Text = CloudStandInTests.Password;
                popup.viewmodel.NextButtonCommand.Execute(null);
            });

            // Uses a longer limit of 60, since reaching FINISH includes signing in and downloading
            // plug-ins.
            var stage = await _app.WaitFor(() => DIContainer.EventSchedulerInstance().SplashStage, s => s == EventScheduler.SplashProcessStage.FINISH, 60);
            Assert.Equal(EventScheduler.SplashProcessStage.FINISH, stage);
            Assert.Empty(_app.Window.Navigation.ModalStack);
            Assert.True(DIContainer.AccountManagerInstance().IsSignIn);
            // A non-empty key shows that the sign-in fetched the account's API key from the cloud.
            Assert.False(string.IsNullOrEmpty(DIContainer.AccountManagerInstance().GetSendGridAPIKey()));
            var company = await DIContainer.AccountManagerInstance().CompanyContext();
            Assert.Equal(("user", "Example Company", CloudStandInTests.User), (company.CompanyIdentifier, company.CompanyName, company.EmailAddress));
            // The sign-in stored the ID and the encrypted password.
            var stored = await DIContainer.SQLiteAccessorInstance().ReadData("SigninInfo", new BrivaVo.Common.Interface.ResourceList());
            Assert.Equal(CloudStandInTests.User, stored.Single().Data.Find(x => x.Title == "ID").Data);
            // The default plug-ins the cloud hands out (stubs/standin.sh) are in the app's folder.
            Assert.All(new[] { "EVLEBEXPrinterSearch.dll", "USBPrinterSearch.dll", "PanelApkSender.dll" }, dll => Assert.True(File.Exists(Path.Combine(_app.AppData, "BrivaVo Connect", "dlls", dll))));
            Assert.Equal("standard", DIContainer.AccountManagerInstance().SubscriptionPlan["plan"]?.ToString());

            // A series plug-in asked for with every default one is looked up and fetched from its
            // series as well.
            var dlls = (BrivaVo.ConnectHub3.Core.Dlls.IDLLManagerInitializer)DIContainer.Services.GetService(typeof(BrivaVo.ConnectHub3.Core.Dlls.IDLLManagerInitializer));
            // The default plug-in names plus StandInPrinter.dll form the request, which is a
            // series plug-in.
            var names = (await dlls.GetDefaultDllVersions()).Keys.Append("StandInPrinter.dll").ToHashSet();
            Assert.Contains("StandInPrinter.dll", (await dlls.GetLatestVersions(names)).Keys);
            // Deleting the file first makes the download below fetch it again rather than find it
            // already there.
            File.Delete(Path.Combine(_app.AppData, "BrivaVo Connect", "dlls", "StandInPrinter.dll"));
            Assert.True(await dlls.DownloadDLLs(names));
            Assert.True(File.Exists(Path.Combine(_app.AppData, "BrivaVo Connect", "dlls", "StandInPrinter.dll")));
        }

        [Fact]
        public async Task EmptyFieldsAndAWrongPasswordShowTheirMessages()
        {
            // A single space for the address is expected to count as empty.
            var entries = new Dictionary<string, string> { ["mailaddress"] = " ", ["password"] = "" };
            var vm = new VmSigninFlowPopup(new Popup());
            // The view model asks for each entry's text through this event, so the dictionary
            // stands in for the popup's entries.
            vm.GetEntryText += name => Task.FromResult(entries[name]);
            vm.Initialize();

            await vm.NextButtonCommand.ExecuteAsync(null);
            // A message shows the empty-address text, and the main contents are hidden while it is
            // visible.
            Assert.Equal((true, Resources.SigninFlow_EmptyMailAddressMsg, false), (vm.MessageVisibility, vm.MessageText, vm.MainContentsVisibility));
            // Prev dismisses the message and returns to the address entry.
            await vm.PrevButtonCommand.ExecuteAsync(null);
            Assert.True(vm.MailAddressEntryVisibility);

            entries["mailaddress"] = CloudStandInTests.User;
            await vm.NextButtonCommand.ExecuteAsync(null);
            // After a valid address the password step is shown, and the address is kept for
            // display.
            Assert.Equal((true, CloudStandInTests.User), (vm.PasswordVisibility, vm.MailAddressText));
            await vm.NextButtonCommand.ExecuteAsync(null);
            Assert.Equal(Resources.SigninFlow_EmptyPasswordMsg, vm.MessageText);
            await vm.PrevButtonCommand.ExecuteAsync(null);

            entries["password"] = "wrong";
            await vm.NextButtonCommand.ExecuteAsync(null);
            Assert.Equal((true, Resources.SigninFlow_FailedMsg), (vm.MessageVisibility, vm.MessageText));
            await vm.PrevButtonCommand.ExecuteAsync(null);
            // Prev after a failure returns to the password step, not to the address.
            Assert.True(vm.PasswordVisibility);
        }
    }
}
