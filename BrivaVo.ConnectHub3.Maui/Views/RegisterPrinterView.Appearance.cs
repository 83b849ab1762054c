using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls.Shapes;
using BrivaVo.ConnectHub3.Maui.ViewModels;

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

    /// <summary>
    /// What the XAML leaves to code: the candidate rows, each in a presenter of its own, and the
    /// USB driver picker in its placeholder, bound to the view model's driver list.
    /// </summary>
    private void DefineTemplate()
    {
        BindableLayout.SetItemTemplate(Detect, new DataTemplate(() => new ContentView
        {
            ControlTemplate = CreatePresenterTemplate(),
            Content = (View)new CandidateRowTemplate().LoadDataTemplate(),
        }));

        usbDriverPicker = new Dictionary.USBDriverPicker();
        usbDriverPicker.SetBinding(Dictionary.USBDriverPicker.USBDriverListProperty, new Binding(nameof(VmRegisterPrinterView.USBDriverList)));
        // The picker's platform side writes the choice back.
        usbDriverPicker.SetBinding(Dictionary.USBDriverPicker.SelectedDriverIndexProperty, new Binding(nameof(VmRegisterPrinterView.SelectedDriverIndex), BindingMode.TwoWay));
        usbDriverPickerPlaceholder.Add(usbDriverPicker);
    }
}
