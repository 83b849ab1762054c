/*
 * Popup that creates and binds its own view model, then opens any link the view model raises in
 * the system browser once a network connectivity check passes; pointer handlers swap the OK button
 * color.
 */
using CommunityToolkit.Maui.Views;

namespace BrivaVo.ConnectHub3.Maui.Views;

public partial class DirverDownloadWindow : Popup
{
    public readonly ViewModels.VmDirverDownloadWindow viewmodel;

    public DirverDownloadWindow()
    {
        InitializeComponent();
        viewmodel = new();
        BindingContext = viewmodel;
        // Subscribing before Initialize runs means a link raised during initialization still
        // reaches this handler.
        viewmodel.OpenDownloadLink += (link) =>
        {
            Dispatcher.DispatchAsync(async () =>
            {
                if (await BrivaVo.ConnectHub3.Core.Utility.Network.IsConnectedNetwork(new HttpClient() { BaseAddress = new System.Uri(BrivaVo.ConnectHub3.Core.Utility.CloudAddress.Resolve("https://clients3.google.com/generate_204")) }) == true)
                {
                    try
                    {
                        await Browser.Default.OpenAsync(link);
                    }
                    catch { }
                }
                return;
            });
        };
        viewmodel.Initialize();
    }

    void OnOkButtonPointerEnterd(object sender, PointerEventArgs e)
    {
        // Lighter shade while hovered; the exit handler restores the default.
        viewmodel.OkButtonColor = "#7F9FD6";
    }

    void OnOkButtonPointerExited(object sender, PointerEventArgs e)
    {
        viewmodel.OkButtonColor = "#4472C4";
    }
}
