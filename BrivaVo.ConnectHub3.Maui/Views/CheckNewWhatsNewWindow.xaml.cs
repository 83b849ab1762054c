/*
 * Popup that builds its view model from a what's-new URL and binds to it; pointer handlers change
 * the view model's OK and Cancel button colors to give hover feedback.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using Microsoft.Maui.Graphics;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class CheckNewWhatsNewWindow : Popup
{
    public readonly string _whatsnewUrl;
    public readonly VmCheckNewWhatsNewWindow viewmodel;
    public CheckNewWhatsNewWindow(string whatsnewUrl)
    {
        InitializeComponent();
        _whatsnewUrl = whatsnewUrl;
        viewmodel = new VmCheckNewWhatsNewWindow(_whatsnewUrl);
        // Set after InitializeComponent, so the XAML bindings pick up this view model.
        BindingContext = viewmodel;
        // The sizes follow the display's density once the popup is on screen.
        Loaded += (s, e) => viewmodel.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
    }

    private void OnOkButtonPointerEnterd(object sender, PointerEventArgs e)
    {
        // Hover color; the exit handler below restores the resting OK color.
        viewmodel.OkButtonColor = "#7F9FD6";
    }

    private void OnOkButtonPointerExited(object sender, PointerEventArgs e)
    {
        viewmodel.OkButtonColor = "#4472C4";
    }

    private void OnCancelButtonPointerEnterd(object sender, PointerEventArgs e)
    {
        // Lighter Cancel hover color, undone on exit.
        viewmodel.CancelButtonColor = "#a4a4a4";
    }

    private void OnCancelButtonPointerExited(object sender, PointerEventArgs e)
    {
        viewmodel.CancelButtonColor = Colors.Gray;
    }
}
