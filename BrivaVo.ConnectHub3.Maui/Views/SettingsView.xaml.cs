/*
 * Hosts a printer settings screen. The constructor builds the view model, passes it a close
 * callback and two dialog delegates that show alerts on the UI thread, sets it as the binding
 * context, and adds a USB driver picker bound to it. Pointer handlers write hover colours for the
 * buttons into the view model, and the load handler focuses the IP address entry.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Views.Dictionary;
using System;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class SettingsView : ContentView
{
    /// <summary>
    /// Set once in the constructor; every event handler below writes to it, so they depend on
    /// construction having finished.
    /// </summary>
    private readonly VmSettingsView ViewModel;

    public SettingsView(PrinterModel printerModel, Action close)
	{
        InitializeComponent();

        // メッセージ表示API
        Action<string, string, string> ShowMessageDialogAsync = async (title, message, cancel) =>
        {
            // The alert runs through the dispatcher so it can be called from non-UI threads. When
            // there is no main page, nothing is shown and the call completes silently.
            await Dispatcher.DispatchAsync(async () =>
            {
                if (Application.Current != null &&
                    Application.Current.MainPage != null) await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        };
        Func<string, string, string, string, Task<bool>> ShowConfirmDialogAsync = async (title, message, ok, cancel) =>
        {
            // Stays false when no main page exists, so the view model sees an unavailable dialog
            // the same way as a cancel.
            bool result = false;
            await Dispatcher.DispatchAsync(async () =>
            {
                if (Application.Current != null &&
                    Application.Current.MainPage != null) result = await Application.Current.MainPage.DisplayAlert(title, message, ok, cancel);
            });
            return result;
        };

        // The view model gets the close callback and both dialog delegates, so it can show dialogs
        // and close the view without referring to pages itself.
        ViewModel = new VmSettingsView(printerModel, close, ShowMessageDialogAsync, ShowConfirmDialogAsync);
        BindingContext = ViewModel;

        // USBドライバー選択（プリンター登録画面と同じピッカー）
        var usbDriverPicker = new USBDriverPicker();
        // The bindings give no source, so they resolve against the binding context the picker
        // inherits once it is added to the placeholder below.
        usbDriverPicker.SetBinding(USBDriverPicker.USBDriverListProperty, new Binding(nameof(VmSettingsView.USBDriverList)));
        // The picker's platform side writes the choice back.
        usbDriverPicker.SetBinding(USBDriverPicker.SelectedDriverIndexProperty, new Binding(nameof(VmSettingsView.SelectedDriverIndex), BindingMode.TwoWay));
        usbDriverPickerPlaceholder.Add(usbDriverPicker);
    }

    /// <summary>
    /// IPAドレス入力エリアをフォーカスする
    /// </summary>
    private void SetIPAddressFocused()
    {
        ipaddress.IsFocusedFirstSegment = true;
    }

    /// <summary>
    /// マウスがコントロール上へ来た際のコントロールの色を取得します。
    /// </summary>
    private object GetControlColor()
    {
        // An explicit user theme wins over the system theme. For example, if the user theme is
        // Unspecified and the system theme is Dark, neither of these checks matches and the result
        // comes from the branch below, which returns White.
        if (Application.Current?.UserAppTheme == AppTheme.Light) return Colors.Black;
        if (Application.Current?.UserAppTheme == AppTheme.Dark) return Colors.White;

        if (Application.Current?.RequestedTheme == AppTheme.Light)
        {
            return Colors.Black;
        }
        else
        {
            // Also reached when the requested theme is not Light or Application.Current is null.
            return Colors.White;
        }
    }

    #region イベント処理

    /// <summary>
    /// Checkボタン：上へポインタが来た際に、コントロールの色を変更する
    /// </summary>
    private void OnCheckPrinterButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        ViewModel.CheckPrinterButtonColor = GetControlColor();
    }
    /// <summary>
    /// Checkボタン：上からポインタが去った際に、コントロールの色を変更する
    /// </summary>
    private void OnCheckPrinterButtonPointerExited(object? sender, PointerEventArgs e)
    {
        // Transparent clears the highlight set on enter.
        ViewModel.CheckPrinterButtonColor = Colors.Transparent;
    }

    /// <summary>
    /// Registerボタン：上へポインタが来た際に、コントロールの色を変更する
    /// </summary>
    private void OnRegisterPrinterButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        ViewModel.RegisterPrinterButtonColor = GetControlColor();
    }
    /// <summary>
    /// Registerボタン：上からポインタが去った際に、コントロールの色を変更する
    /// </summary>
    private void OnRegisterPrinterButtonPointerExited(object? sender, PointerEventArgs e)
    {
        ViewModel.RegisterPrinterButtonColor = Colors.Transparent;
    }

    /// <summary>
    /// Deleteボタン：上へポインタが来た際に、コントロールの色を変更する
    /// </summary>
    private void OnDeletePrinterButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        ViewModel.DeletePrinterButtonColor = GetControlColor();
    }
    /// <summary>
    /// Deleteボタン：上からポインタが去った際に、コントロールの色を変更する
    /// </summary>
    private void OnDeletePrinterButtonPointerExited(object? sender, PointerEventArgs e)
    {
        ViewModel.DeletePrinterButtonColor = Colors.Transparent;
    }

    /// <summary>
    /// OKボタン：上へポインタが来た際に、コントロールの色を変更する
    /// </summary>
    private void OnOKButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is not Button button) return;

        // A hidden OK button gets no hover shade.
        if (!button.IsVisible) return;

        ViewModel.OkButtonColor = "#7F9FD6";
    }
    /// <summary>
    /// OKボタン：上からポインタが去った際に、コントロールの色を変更する
    /// </summary>
    private void OnOKButtonPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is not Button button) return;

        // On exit the colour is restored according to the enabled state, so a disabled button
        // returns to its paler shade rather than the normal one.
        if (button.IsEnabled)
        {
            ViewModel.OkButtonColor = "#4472C4";
        }
        else
        {
            ViewModel.OkButtonColor = "#D3DEF1";
        }
    }
    /// <summary>
    /// Cancelボタン：上へポインタが来た際に、コントロールの色を変更する
    /// </summary>
    private void OnCancelButtonPointerEntered(object? sender, PointerEventArgs e)
    {
        // Unlike OK, Cancel applies its hover shade with no visibility or enabled check.
        ViewModel.CancelButtonColor = "#7F9FD6";
    }
    /// <summary>
    /// Cancelボタン：上からポインタが去った際に、コントロールの色を変更する
    /// </summary>
    private void OnCancelButtonPointerExited(object? sender, PointerEventArgs e)
    {
        ViewModel.CancelButtonColor = "#4472C4";
    }

    /// <summary>
    /// ロード時；コントロールへフォーカスを移す
    /// </summary>
    private void IPAddressInputFormLoaded(object? sender, EventArgs e)
    {
        // Focus goes to the first segment of the IP address input when it loads.
        SetIPAddressFocused();
    }

    #endregion
}
