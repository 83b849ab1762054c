/*
 * Shows a sign-in and password-reset popup whose view model is built with the popup itself and set
 * as its binding context. The constructor wires two callbacks: one lets the view model read an
 * entry's text by element name, the other focuses the password entry. It then initializes the view
 * model. Pointer handlers swap each button's color on hover, and the mail address entry takes
 * focus once loaded.
 */
using CommunityToolkit.Maui.Behaviors;
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

/// <summary>
/// サインイン＆パスワードリセット
/// </summary>
public partial class SigninFlowPopup : Popup
{
    /// <summary> ViewModel </summary>
    public readonly VmSigninFlowPopup viewmodel;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public SigninFlowPopup()
    {
        InitializeComponent();

        this.viewmodel = new VmSigninFlowPopup(this);
        this.BindingContext = this.viewmodel;

        this.viewmodel.GetEntryText += async (name) =>
        {
            string result = string.Empty;
            // The lookup runs on the UI thread through the dispatcher; if no Entry has the given
            // name, the empty string is returned.
            await this.Dispatcher.DispatchAsync(() =>
            {
                if (this.FindByName(name) is Entry entry)
                {
                    result = entry.Text;
                }
            });
            return result;
        };

        this.viewmodel.SetPasswordEntryFocus += () =>
        {
            this.password.Focus();
        };

        // Called only after both callbacks are attached, so anything it triggers can already use
        // them.
        this.viewmodel.Initialize();
    }

    private void OnOkButtonPointerEnterd(object sender, PointerEventArgs e)
    {
        this.viewmodel.OkButtonColor = "#7F9FD6";
    }

    private void OnOkButtonPointerExited(object sender, PointerEventArgs e)
    {
        this.viewmodel.OkButtonColor = "#4472C4";
    }

    private void OnResetButtonPointerEnterd(object sender, PointerEventArgs e)
    {
        this.viewmodel.ResetButtonColor = "#7F9FD6";
    }

    private void OnResetButtonPointerExited(object sender, PointerEventArgs e)
    {
        this.viewmodel.ResetButtonColor = "#4472C4";
    }

    private void OnCancelButtonPointerEnterd(object sender, PointerEventArgs e)
    {
        this.viewmodel.CancelButtonColor = "#a4a4a4";
    }

    private void OnCancelButtonPointerExited(object sender, PointerEventArgs e)
    {
        this.viewmodel.CancelButtonColor = Colors.Gray;
    }

    private void MailAddressEntryLoaded(object sender, EventArgs e)
    {
        this.mailaddress.Focus();
    }
}
