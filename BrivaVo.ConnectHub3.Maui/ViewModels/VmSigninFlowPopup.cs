/*
 * Runs a two-step sign-in inside a popup as a small state machine kept in _step. NextButton reads
 * the mail address from the view, then the password, and hands both to the account manager from
 * DIContainer. Validation errors, the signing-in notice and failures replace the form with a
 * message state that records in _returnStep where Back leads. ShowStep and ShowMessage are the
 * only places that change _step, and each sets the visibility and button-text properties to match
 * it. The popup closes with true after a successful sign-in and with false when cancelled at the
 * mail step.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// サインイン＆パスワードリセット: the mail address first, then the password; the popup closes
    /// with true once signed in, with false when cancelled.
    /// </summary>
    public partial class VmSigninFlowPopup : ViewModel
    {
        /// <summary>
        /// Message is not a step of the form but an overlay over it; Back from it returns to
        /// _returnStep.
        /// </summary>
        private enum Step
        {
            MailAddress,
            Password,
            Message,
        }

        private readonly Popup _popup;
        private Step _step = Step.MailAddress;
        /// <summary>
        /// The step a message goes back to.
        /// </summary>
        private Step _returnStep = Step.MailAddress;

        /// <summary>
        /// Reads the text of the named entry from the view.
        /// </summary>
        public event Func<string, Task<string>> GetEntryText;
        /// <summary>
        /// Raised right after ShowStep(Step.Password), so the password entry is already visible
        /// when the view moves focus to it.
        /// </summary>
        public event Action SetPasswordEntryFocus;

        [ObservableProperty] private bool _mainContentsVisibility = true;
        [ObservableProperty] private bool _mailAddressEntryVisibility = true;
        [ObservableProperty] private bool _mailAddressTextVisibility;
        [ObservableProperty] private string _mailAddressText = string.Empty;
        [ObservableProperty] private bool _passwordVisibility;
        [ObservableProperty] private bool _messageVisibility;
        [ObservableProperty] private string _messageText = string.Empty;
        [ObservableProperty] private string _nextButtonText = Resources.SigninFlow_Next;
        [ObservableProperty] private bool _nextButtonVisible = true;
        [ObservableProperty] private string _prevButtonText = Resources.Cancel;
        [ObservableProperty] private bool _prevButtonEnable = true;
        [ObservableProperty] private object _okButtonColor = "#4472C4";
        [ObservableProperty] private object _resetButtonColor = "#4472C4";
        [ObservableProperty] private object _cancelButtonColor = Colors.Gray;

        [ObservableProperty] private double _fontSize = 14.0;
        [ObservableProperty] private double _entryWidth = 260.0;
        [ObservableProperty] private double _buttonWidth = 90.0;
        [ObservableProperty] private double _buttonWidthWide = 200.0;
        [ObservableProperty] private double _buttonHeight = 36.0;
        [ObservableProperty] private double _buttonCornerRadius = 5.0;
        [ObservableProperty] private double _margin = 2.0;
        [ObservableProperty] private double _padding = 2.0;
        [ObservableProperty] private double _sizeL = 20.0;
        [ObservableProperty] private double _sizeS = 14.0;
        [ObservableProperty] private double _sizeSS = 10.0;
        [ObservableProperty] private double _sizeSSS = 5.0;
        [ObservableProperty] private double _size3L = 40.0;
        [ObservableProperty] private double _size4L = 50.0;

        public VmSigninFlowPopup(Popup popup)
        {
            _popup = popup;
        }

        public void Initialize()
        {
            ShowStep(Step.MailAddress);
        }

        [RelayCommand]
        private async Task NextButton()
        {
            switch (_step)
            {
                case Step.MailAddress:
                    // With no subscriber, or a null text, this gives an empty string, so the
                    // empty-address message is shown; trimming makes an entry of only spaces count
                    // as empty as well.
                    var mail = (await (GetEntryText?.Invoke("mailaddress") ?? Task.FromResult(string.Empty)))?.Trim() ?? string.Empty;
                    if (string.IsNullOrEmpty(mail))
                    {
                        ShowMessage(Resources.SigninFlow_EmptyMailAddressMsg, Step.MailAddress);
                        return;
                    }
                    MailAddressText = mail;
                    ShowStep(Step.Password);
                    SetPasswordEntryFocus?.Invoke();
                    break;
                case Step.Password:
                    // Unlike the mail address, the password is not trimmed, so leading or trailing
                    // spaces are sent as typed.
                    var password = await (GetEntryText?.Invoke("password") ?? Task.FromResult(string.Empty)) ?? string.Empty;
                    if (string.IsNullOrEmpty(password))
                    {
                        ShowMessage(Resources.SigninFlow_EmptyPasswordMsg, Step.Password);
                        return;
                    }
                    // ShowMessage hides the Next button, so no second sign-in can start while this
                    // one waits, and disabling Prev keeps Back from leaving the notice meanwhile.
                    ShowMessage(Resources.SigninFlow_SigningInMsg, Step.Password);
                    PrevButtonEnable = false;
                    var account = DIContainer.AccountManagerInstance();
                    account.SetSigninInfo(MailAddressText, password);
                    bool signedIn = await account.SignIn(true);
                    PrevButtonEnable = true;
                    if (signedIn)
                    {
                        await _popup.CloseAsync(true);
                    }
                    else
                    {
                        // The failure text replaces the signing-in notice; Back returns to the
                        // password step with MailAddressText still set.
                        ShowMessage(Resources.SigninFlow_FailedMsg, Step.Password);
                    }
                    break;
            }
        }

        [RelayCommand]
        private async Task PrevButton()
        {
            // Prev means Cancel at the mail step, Back at the password step and Back out of a
            // message, matching the texts ShowStep and ShowMessage set.
            switch (_step)
            {
                case Step.MailAddress:
                    await _popup.CloseAsync(false);
                    break;
                case Step.Password:
                    ShowStep(Step.MailAddress);
                    break;
                case Step.Message:
                    ShowStep(_returnStep);
                    break;
            }
        }

        [RelayCommand]
        private async Task ResetPasswordButton()
        {
            // Not tied to any step and does not close the popup; the flow stays where it was.
            await DIContainer.AccountManagerInstance().ResetPassword();
        }

        /// <summary>
        /// Sets every layout flag, not just those of the new step, so a message shown before is
        /// cleared and the Next button that ShowMessage hid comes back. For Step.Password the
        /// buttons read "OK" and Back; for Step.MailAddress they read Next and Cancel.
        /// </summary>
        private void ShowStep(Step step)
        {
            _step = step;
            MainContentsVisibility = true;
            MessageVisibility = false;
            MailAddressEntryVisibility = step == Step.MailAddress;
            MailAddressTextVisibility = step == Step.Password;
            PasswordVisibility = step == Step.Password;
            NextButtonVisible = true;
            NextButtonText = step == Step.Password ? "OK" : Resources.SigninFlow_Next;
            PrevButtonText = step == Step.Password ? Resources.SigninFlow_Back : Resources.Cancel;
        }

        /// <summary>
        /// Leaves the entries and NextButtonText as they were and only hides the main contents, so
        /// returning through ShowStep restores the form; Back is the only button left.
        /// </summary>
        private void ShowMessage(string message, Step returnStep)
        {
            _step = Step.Message;
            _returnStep = returnStep;
            MessageText = message;
            MainContentsVisibility = false;
            MessageVisibility = true;
            NextButtonVisible = false;
            PrevButtonText = Resources.SigninFlow_Back;
        }
    }
}
