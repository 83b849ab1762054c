/*
 * Builds the settings panel shown from the gear popover and wires it to a VmSettingContents
 * created with the popover's close callback and a dialog callback. The dialog callback switches
 * onto the view's dispatcher before calling DisplayAlert on the main page. Once the view has
 * loaded, it passes the main display density to the view model for sizing. Pointer handlers set
 * hover colors on the view model. The close button simply toggles its highlight, while the four
 * section buttons keep theirs after the pointer leaves if their section is currently shown.
 */
using Microsoft.Maui.Graphics;
using BrivaVo.ConnectHub3.Maui.Properties;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views;

/// <summary>
/// 歯車Popvoerメニューで表示する設定画面
/// </summary>
public partial class SettingContents : ContentView
{
    /// <summary>
    /// ビューモデル
    /// </summary>
    private readonly VmSettingContents ViewModel;

    /// <summary>
    /// 歯車Popvoerメニューで表示する設定画面クラス
    /// </summary>
    /// <param name="close">ポップアップメニューを閉じるメソッド</param>
    public SettingContents(Action close)
    {
        // Runs first so the XAML-declared elements exist before the binding context and the Loaded
        // handler are set.
        InitializeComponent();

        // ダイアログボックス表示のメソッド
        Action<string, string, string> showDialog = async (string title, string message, string cancel) =>
        {
            // The lambda is async void, so callers cannot await it and the alert completes after
            // showDialog returns. DispatchAsync puts the alert on the UI thread even when the
            // callback is invoked from another thread.
            await Dispatcher.DispatchAsync(async () =>
            {
                // With no application or main page, the alert is skipped without error, and the
                // caller gets no sign that nothing was shown.
                if (Application.Current == null ||
                    Application.Current.MainPage == null) return;

                // ダイアログボックスを表示する
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        };

        // ビューモデル
        ViewModel = new VmSettingContents(close, showDialog);
        // Every pointer handler dereferences ViewModel, so it has to be assigned here before any
        // pointer event can arrive.
        BindingContext = ViewModel;
        // 表示時に画面の密度に合わせてサイズを更新
        Loaded += (s, e) => ViewModel.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
    }

    /// <summary>
    /// テーマによって選択色を返します。
    /// </summary>
    /// <returns>選択色(白/黒)</returns>
    private static object GetControlColor()
    {
        // ライトモード
        if (Application.Current?.UserAppTheme == AppTheme.Light)
        {
            // The color is returned as a hex string rather than a Color, which is why the method's
            // return type is object.
            return "#E2E2E2";
        }
        // ダークモード
        else if (Application.Current?.UserAppTheme == AppTheme.Dark)
        {
            return "#595959";
        }
        // NOTE:システム
        else
        {
            // When the user theme is neither Light nor Dark, the system's requested theme decides.
            // Anything other than Light, including Unspecified, gets the dark-mode gray.
            if (Application.Current?.RequestedTheme == AppTheme.Light)
            {
                return "#E2E2E2";
            }
            return "#595959";
        }
    }

    /// <summary>
    /// ポインター位置が×ボタン上に入った時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnCloseButtonPointerEntered(object sender, PointerEventArgs e)
    {
        ViewModel.CloseButtonColor = GetControlColor();
    }

    /// <summary>
    /// ポインター位置が×ボタン上から外れた時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnCloseButtonPointerExited(object sender, PointerEventArgs e)
    {
        // The close button has no selected state, so leaving it always clears the highlight.
        ViewModel.CloseButtonColor = Colors.Transparent;
    }

    /// <summary>
    /// ポインター位置が一般ボタン上に入った時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnGeneralButtonPointerEntered(object sender, PointerEventArgs e)
    {
        ViewModel.GeneralButtonBackgroundColor = GetControlColor();
    }

    /// <summary>
    /// ポインター位置が一般ボタン上から外れた時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnGeneralButtonPointerExited(object sender, PointerEventArgs e)
    {
        // A shown section keeps its highlight after the pointer leaves, so the button also marks
        // which section is open. For example, hovering General while it is shown and then leaving
        // keeps the gray.
        if (ViewModel.IsShownGeneralContents)
        {
            ViewModel.GeneralButtonBackgroundColor = GetControlColor();
        }
        else
        {
            ViewModel.GeneralButtonBackgroundColor = Colors.Transparent;
        }
    }

    /// <summary>
    /// ポインター位置が新機能ボタン上に入った時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnWhatsNewButtonPointerEntered(object sender, PointerEventArgs e)
    {
        ViewModel.WhatsNewButtonBackgroundColor = GetControlColor();
    }

    /// <summary>
    /// ポインター位置が新機能ボタン上から外れた時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnWhatsNewButtonPointerExited(object sender, PointerEventArgs e)
    {
        // Same rule as General: the button stays highlighted while the What's New section is
        // shown.
        if (ViewModel.IsShownWhatsNewContents)
        {
            ViewModel.WhatsNewButtonBackgroundColor = GetControlColor();
        }
        else
        {
            ViewModel.WhatsNewButtonBackgroundColor = Colors.Transparent;
        }
    }

    /// <summary>
    /// ポインター位置が使用許諾キーボタン上に入った時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnLisencesButtonPointerEntered(object sender, PointerEventArgs e)
    {
        ViewModel.LisencesButtonBackgroundColor = GetControlColor();
    }

    /// <summary>
    /// ポインター位置が使用許諾キーボタン上から外れた時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnLisencesButtonPointerExited(object sender, PointerEventArgs e)
    {
        // Same rule: the button stays highlighted while the licenses section is shown.
        if (ViewModel.IsShownLisencesContents)
        {
            ViewModel.LisencesButtonBackgroundColor = GetControlColor();
        }
        else
        {
            ViewModel.LisencesButtonBackgroundColor = Colors.Transparent;
        }
    }

    /// <summary>
    /// ポインター位置が当ソフトについてボタン上に入った時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnAboutButtonPointerEntered(object sender, PointerEventArgs e)
    {
        ViewModel.AboutButtonBackgroundColor = GetControlColor();
    }

    /// <summary>
    /// ポインター位置が当ソフトについてボタン上から外れた時
    /// </summary>
    /// <param name="sender">送信元</param>
    /// <param name="e">イベント引数</param>
    private void OnAboutButtonPointerExited(object sender, PointerEventArgs e)
    {
        // Same rule: the button stays highlighted while the About section is shown.
        if (ViewModel.IsShownAboutContents)
        {
            ViewModel.AboutButtonBackgroundColor = GetControlColor();
        }
        else
        {
            ViewModel.AboutButtonBackgroundColor = Colors.Transparent;
        }
    }
}
