/*
 * Builds the general settings view: it creates its own view model with the theme-change callback
 * passed in, initializes it, binds to it, and once the view is loaded updates the content size
 * using the main display's density. The pointer handlers manage hover borders on three theme
 * buttons, and each writes only to the view model's border-color property for its own button. On
 * enter, a button gets the highlight color from GetControlColor. On exit, the border stays
 * highlighted only if the view model's Theme string equals that button's value ("Default", "Dark"
 * or "Light"), so the selected theme keeps its border; otherwise it becomes Colors.Transparent.
 * That property therefore receives either a hex string or a Color. GetControlColor chooses a light
 * border only when the explicit UserAppTheme is Light, or when no explicit Light or Dark is set
 * and RequestedTheme is Light; every other case, including a null Application.Current, gives the
 * dark border.
 */
using System;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace BrivaVo.ConnectHub3.Maui.Views
{
    /// <summary>
    /// 全般設定の画面のクラスです。
    /// </summary>
    public partial class GeneralSettingsContent : ContentView
    {
        // メンバー変数
        // ============================================================
        private readonly VmGeneralSettingsContent _context;

        /// <summary>
        /// コンストラクタです。
        /// </summary>
        /// <param name="notifyChangedTheme">テーマを変更したことを通知するためのコールバックです。</param>
        public GeneralSettingsContent(Action notifyChangedTheme)
        {
            // XAMLを初期化
            InitializeComponent();

            // レイヤ2のビューモデルを生成
            _context = new VmGeneralSettingsContent(notifyChangedTheme);
            // Initialize runs before BindingContext is assigned, so when the bindings first read
            // the view model they see its initialized values rather than defaults. The size update
            // is not done here but deferred to the Loaded event, where
            // DeviceDisplay.MainDisplayInfo.Density is read; for example a density of 2.0 is
            // handed straight to UpdateContentsSize. The notifyChangedTheme callback is only
            // passed through to the view model, so whether it is invoked depends on that class.
            _context.Initialize();

            // バインド
            BindingContext = _context;

            // 表示時に画面の密度に合わせてサイズを更新
            Loaded += (s, e) => _context.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }

        /// <summary>
        /// カーソルが設定されているコントロールの色です。
        /// </summary>
        /// <returns>色です。</returns>
        private static object GetControlColor()
        {
            // 次回起動時に適用されるテーマがライトテーマである場合
            if (Application.Current?.UserAppTheme == AppTheme.Light)
            {
                // ライトテーマの時の枠の色を設定
                return "#E2E2E2";
            }

            // 次回起動時に適用されるテーマがダークテーマである場合
            if (Application.Current?.UserAppTheme == AppTheme.Dark)
            {
                // ダークテーマの時の枠の色を設定
                return "#595959";
            }

            // 次回起動時に適用されるテーマがシステムテーマである場合
            // 現在選択されているテーマがライトテーマならば
            if (Application.Current?.RequestedTheme == AppTheme.Light)
            {
                // ライトテーマの時の枠の色を設定
                return "#E2E2E2";
            }

            // 上記以外
            // ダークテーマの時の枠の色を設定
            return "#595959";
        }

        /// <summary>
        /// デフォルトモードボタンにマウスカーソルが入ったときに発生するイベントです。
        /// </summary>
        /// <param name="sender">発生イベントです。</param>
        /// <param name="e">マウスイベントの情報です。</param>
        private void OnDefaultThemePointerEntered(
            object? sender,
            PointerEventArgs e)
        {
            // デフォルトモードボタンの枠の色を設定
            _context.DefaultThemeBorderColor = GetControlColor();
        }

        /// <summary>
        /// デフォルトモードボタンからマウスカーソルが出たときに発生するイベントです。
        /// </summary>
        /// <param name="sender">発生イベントです。</param>
        /// <param name="e">マウスイベントの情報です。</param>
        private void OnDefaultThemePointerExited(
            object? sender,
            PointerEventArgs e)
        {
            // テーマが「デフォルト」の場合
            if (_context.Theme == "Default")
            {
                // 枠の色を変更
                _context.DefaultThemeBorderColor = GetControlColor();
            }
            else
            {
                // デフォルトモードボタンの枠の色を変更
                _context.DefaultThemeBorderColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// ダークモードボタンにマウスカーソルが入ったときに発生するイベントです。
        /// </summary>
        /// <param name="sender">発生イベントです。</param>
        /// <param name="e">マウスイベントの情報です。</param>
        private void OnDarkThemePointerEntered(
            object? sender,
            PointerEventArgs e)
        {
            // ダークテーマボタンの枠の色を設定
            _context.DarkThemeBorderColor = GetControlColor();
        }

        /// <summary>
        /// ダークモードボタンからマウスカーソルが出たときに発生するイベントです。
        /// </summary>
        /// <param name="sender">発生イベントです。</param>
        /// <param name="e">マウスイベントの情報です。</param>
        private void OnDarkThemePointerExited(
            object? sender,
            PointerEventArgs e)
        {
            // テーマが「ダーク」の場合
            if (_context.Theme == "Dark")
            {
                // 枠の色を変更
                _context.DarkThemeBorderColor = GetControlColor();
            }
            else
            {
                // ダークモードボタンの枠の色を変更
                _context.DarkThemeBorderColor = Colors.Transparent;
            }
        }

        /// <summary>
        /// ライトテーマボタンにマウスカーソルが入ったときに発生するイベントです。
        /// </summary>
        /// <param name="sender">発生イベントです。</param>
        /// <param name="e">マウスイベントの情報です。</param>
        private void OnLightThemePointerEntered(
            object? sender,
            PointerEventArgs e)
        {
            // ライトテーマボタンの枠の色を設定
            _context.LightThemeBorderColor = GetControlColor();
        }

        /// <summary>
        /// ライトモードボタンからマウスカーソルが出たときに発生するイベントです。
        /// </summary>
        /// <param name="sender">発生イベントです。</param>
        /// <param name="e">マウスイベントの情報です。</param>
        private void OnLightThemePointerExited(
            object? sender,
            PointerEventArgs e)
        {
            // テーマが「ライト」の場合
            if (_context.Theme == "Light")
            {
                // 枠の色を変更
                _context.LightThemeBorderColor = GetControlColor();
            }
            else
            {
                // ライトテーマボタンの枠の色を変更
                _context.LightThemeBorderColor = Colors.Transparent;
            }
        }
    }
}
