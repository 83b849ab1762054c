using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Shapes;

namespace BrivaVo.ConnectHub3.Maui.Views;

/// <summary>
/// プリンター登録画面 見た目の設定
/// </summary>
public partial class RegisterPrinterView : ContentView
{
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public RegisterPrinterView()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the elements and resources declared in XAML already
        // exist.
        DefineTemplate();
    }
}
