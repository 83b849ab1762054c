/*
 * Both ways in, the sign-in popup and sign-up through the account manager, end in ContinueStartUp.
 * It resumes the scheduler's splash sequence online, starts the IoT hub and opens the main page.
 * The view supplies ShowPopup; without a subscriber the sign-in button does nothing.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Views;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Welcome画面: sign in (or sign up), then the start-up goes on to the main page.
    /// </summary>
    public partial class VmWelcomePage : ViewModel
    {
        /// <summary>
        /// Shows the popup and gives back whether it ended with success.
        /// </summary>
        public event Func<Popup, Task<bool>> ShowPopup;
        /// <summary>
        /// Closes a popup this page showed.
        /// </summary>
        public event Action<Popup> ClosePopup;

        [ObservableProperty]
        private object _signInButtonColor = "#4472C4";

        [ObservableProperty]
        private object _signUpButtonColor = "#FB6B00";

        /// <summary>
        /// Cleared while a sign-up runs so the button cannot start a second one.
        /// </summary>
        [ObservableProperty]
        private bool _signUpEnable = true;

        [ObservableProperty]
        private string _version = string.Empty;

        [ObservableProperty]
        private double _buttonHeight = 50.0;

        [ObservableProperty]
        private double _buttonWidth = 200.0;

        [ObservableProperty]
        private double _fontSize = 18.0;

        [ObservableProperty]
        private double _sizeS = 10.0;

        [ObservableProperty]
        private double _imageMargin = 20.0;

        [ObservableProperty]
        private double _margin1 = 20.0;

        [ObservableProperty]
        private double _margin2 = 20.0;

        [ObservableProperty]
        private double _margin3 = 10.0;

        public VmWelcomePage()
        {
            Version = $"Ver. {AppVersion.Major}.{AppVersion.Minor}.{AppVersion.Build}";
        }

        [RelayCommand]
        private async Task SignInClicked()
        {
            // With no subscriber the check short-circuits to false and no popup is created.
            var success = ShowPopup != null && await ShowPopup.Invoke(new SigninFlowPopup());
            if (success)
            {
                await ContinueStartUp();
            }
        }

        [RelayCommand]
        private async Task SignUpClicked()
        {
            SignUpEnable = false;
            try
            {
                if (await DIContainer.AccountManagerInstance().SignUp())
                {
                    await ContinueStartUp();
                }
            }
            finally
            {
                // In finally so the button comes back even when SignUp throws; the exception still
                // goes on to the command.
                SignUpEnable = true;
            }
        }

        /// <summary>
        /// The start-up stopped at the sign-in; it goes on from there and opens the main page.
        /// </summary>
        private async Task ContinueStartUp()
        {
            // Called with true, so this resume assumes the network is there; a false result logs
            // the stopping stage and leaves the user on this page.
            if (!await DIContainer.EventSchedulerInstance().SplashProcess(true))
            {
                Log.logger.Error($"Start-up stopped at {DIContainer.EventSchedulerInstance().SplashStage}.");
                return;
            }
            // Unlike the splash screen, which checks OnlineMode first, this starts the IoT hub
            // unconditionally.
            DIContainer.IoTHubDevicesInstance().InitializeIoTHub();
            try
            {
                // The Shell is changed on its own dispatcher whichever thread this continues on,
                // and made visible before "//MainPage", an absolute route that replaces the
                // navigation stack.
                await Shell.Current.Dispatcher.DispatchAsync(async () =>
                {
                    Shell.Current.IsVisible = true;
                    await Shell.Current.GoToAsync("//MainPage");
                });
            }
            catch (Exception ex)
            {
                // Only the message is logged, and the page stays as it is.
                Log.logger.Error($"Failed to open the main page: {ex.Message}");
            }
        }
    }
}
