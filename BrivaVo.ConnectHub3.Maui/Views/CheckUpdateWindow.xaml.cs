/*
 * Popup that creates its view model from a close callback, initializes it, binds to it, and gives
 * its buttons hover feedback by writing color properties on that view model from pointer enter and
 * exit handlers.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class CheckUpdateWindow : Popup
{

    public readonly ViewModels.VmCheckUpdateWindow viewmodel;

    public CheckUpdateWindow(Action notifyClosedWindow)
    {
        InitializeComponent();
        this.viewmodel = new ViewModels.VmCheckUpdateWindow(notifyClosedWindow);
        // Initialize runs before BindingContext is set, so the bindings first read the initialized
        // state.
        this.viewmodel.Initialize();
        BindingContext = this.viewmodel;
    }


    // 実行ボタン
    private void OnExecuteButtonPointerEnterd(object? sender, PointerEventArgs e)
    {
        this.viewmodel.ExecuteButtonColor = "#7F9FD6";
    }

    private void OnExecuteButtonPointerExited(object? sender, PointerEventArgs e)
    {
        this.viewmodel.ExecuteButtonColor = "#4472C4";
    }


    // キャンセルボタン
    private void OnCancelButtonPointerEnterd(object? sender, PointerEventArgs e)
    {
        this.viewmodel.CancelButtonColor = "#a4a4a4";
    }

    private void OnCancelButtonPointerExited(object? sender, PointerEventArgs e)
    {
        // The rest color here is the Colors.Gray value, not a hex string like the hover color.
        this.viewmodel.CancelButtonColor = Colors.Gray;
    }


    // ダウンロードキャンセルボタン
    private object GetControlColor()
    {
        // && binds tighter than ||, so an Unspecified user theme falls back to the system theme; a
        // null Application.Current gives the dark color.
        if (Application.Current?.UserAppTheme == AppTheme.Light ||
            Application.Current?.UserAppTheme == AppTheme.Unspecified &&
            Application.Current?.RequestedTheme == AppTheme.Light)
        {
            return "#E2E2E2";
        }
        else
        {
            return "#595959";
        }
    }

    private void OnDownloadCancelButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        this.viewmodel.DownloadCancelButtonColor = GetControlColor();
    }

    private void OnDownloadCancelButtonPointerExited(object? sender, PointerEventArgs e)
    {
        // Transparent at rest, so this button only shows a background while hovered.
        this.viewmodel.DownloadCancelButtonColor = Colors.Transparent;
    }

}
