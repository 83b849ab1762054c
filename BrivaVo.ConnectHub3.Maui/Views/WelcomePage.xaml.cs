using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

/// <summary>
/// Welcome画面.
/// </summary>
public partial class WelcomePage : ContentPage
{	
	/// <summary>
	/// Welcome画面用ViewModel.
	/// </summary>
	private readonly VmWelcomePage _viewModel;
    /// <summary>
    /// コンストラクタ.
    /// Welcome画面.
    /// </summary>
    public WelcomePage()
	{
        InitializeComponent();
		this._viewModel = new VmWelcomePage();
        this._viewModel.ShowPopup += async (popup) =>
        {
            // Stays false unless the popup's result renders as text that bool.TryParse reads as
            // true; a null result or any other value leaves it false.
            var success = false;
            // 画面のメインスレッドにて実施
            await this.Dispatcher.DispatchAsync(async () => {
                // The popup must be shown from the main thread, so the await happens inside the
                // dispatched delegate and success is only read after dispatch completes.
                var result = await this.ShowPopupAsync(popup);
                bool.TryParse(result?.ToString(), out success);
                } );
            return success;
        };
        this._viewModel.ClosePopup += (popup) =>
        {
            // 画面のメインスレッドにて実施
            _ = this.Dispatcher.DispatchAsync( async () => {
                // Closing is dispatched without being awaited, so the handler returns before the
                // popup has actually closed.
                await popup.CloseAsync();
                } );
        };
		// Bound only after both popup handlers are attached, so the ViewModel never raises them
		// while they are still unset.
		this.BindingContext = this._viewModel;
    }
    /// <summary>
    /// ライフサイクル（表示後）.
    /// </summary>
    /// <param name="sender">sender</param>
    /// <param name="e">event</param>
    private void ContentPage_Loaded(object? sender, EventArgs e)
    {
        // Density（dpiスケーリング）
        var scaling = DeviceDisplay.MainDisplayInfo.Density;
        // dpiスケーリング固定（125%, 150%等にしても、UIサイズが変わらないように）
        scaling = 1.0;
        // 必要ウィンドウサイズをdpiスケーリング適用
        this.Window.MinimumWidth = 750 / scaling;
        // Minimum equal to maximum locks the window at 750 by 500; with scaling fixed at 1.0 the
        // divisions leave these values unchanged.
        this.Window.MaximumWidth = 750 / scaling;
        this.Window.MinimumHeight = 500 / scaling;
        this.Window.MaximumHeight = 500 / scaling;
        
    }
	/// <summary>
	/// SignInボタンマウスオーバー時の背景色.
	/// </summary>
	/// <param name="sender">sender</param>
	/// <param name="e">event</param>
	private void OnSignInButtonPointerEnterd(object sender, PointerEventArgs e)
	{
		// normalは"#4472C4"
		this._viewModel.SignInButtonColor = "#7F9FD6";
	} 
	/// <summary>
	/// SignInボタンマウスを離した時の背景色.
	/// </summary>
	/// <param name="sender">sender</param>
	/// <param name="e">event</param>
	private void OnSignInButtonPointerExited(object sender, PointerEventArgs e)
	{
		// Restores the normal colour set on pointer entry; the two colours must stay paired.
		this._viewModel.SignInButtonColor = "#4472C4";
    } 

	/// <summary>
	/// SignUpボタンマウスオーバー時の背景色.
	/// </summary>
	/// <param name="sender">sender</param>
	/// <param name="e">event</param>
	private void OnSignUpButtonPointerEnterd(object sender, PointerEventArgs e)
	{
        // normalは"#FB6B00"
        this._viewModel.SignUpButtonColor = "#f5964d";
	} 
	/// <summary>
	/// SignUpボタンマウスを離した時の背景色.
	/// </summary>
	/// <param name="sender">sender</param>
	/// <param name="e">event</param>
	private void OnSignUpButtonPointerExited(object sender, PointerEventArgs e)
	{
		this._viewModel.SignUpButtonColor = "#FB6B00";
	} 
}
