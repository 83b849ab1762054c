using BrivaVo.ConnectHub3.Maui.ViewModels;
using BrivaVo.ConnectHub3.Maui.Utility;
namespace BrivaVo.ConnectHub3.Maui.Views;

/// <summary>
/// このアプリケーションについて画面のビューです。
/// </summary>
public partial class AboutSettingsContent : ContentView
{
    /// <summary>
    /// 設定内容
    /// </summary>
    public readonly VmAboutSettingsContent _context;

    /// <summary>
    /// コンストラクタ
    /// </summary>
    public AboutSettingsContent()
    {
		// InitializeComponent must run first so the named XAML elements exist; BindingContext is
		// then set to the view model, which the XAML bindings such as SpaceS, VersionString and
		// OpenAboutCommand resolve against.
		InitializeComponent();
		_context = new VmAboutSettingsContent();
		BindingContext = _context;
    }

    /// <summary>
    /// 現在のテーマの各色(システムの文字色)を返します。
    /// </summary>
    /// <returns>色</returns>
    private static object GetControlColor()
    {
        return new DeviceHandler().GetControlColor();
    }

    /// <summary>
    /// ヘルプリンクラベルにPointerが来たとき
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnHelpLinkPointerEntered(object sender, PointerEventArgs e)
    {
        // The highlight shows the theme's control color while the pointer is over the help button;
        // it is taken again on each entry, so a theme change between hovers is picked up.
        _context.HelpLinkBackGroundColor = GetControlColor();
    }

    /// <summary>
    /// ヘルプリンクラベルからPointerが抜けたとき
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void OnHelpLinkPointerExited(object sender, PointerEventArgs e)
    {
        // Transparent restores the unhovered look.
        _context.HelpLinkBackGroundColor = Colors.Transparent;
    }
}
