/*
 * Shows a popup of candidate printers backed by a VmAutoSearchDevicePopup view model, which
 * receives both the printer list and the popup itself. The constructor gives the view model an
 * alert callback that runs on the UI dispatcher against the main page, then binds and initializes
 * it. Pointer handlers only swap the button colour values held by the view model.
 */
using CommunityToolkit.Maui.Views;
using BrivaVo.ConnectHub3.Maui.ViewModels;

namespace BrivaVo.ConnectHub3.Maui.Views
{
    public partial class AutoSearchDevicePopup : Popup
    {
        readonly VmAutoSearchDevicePopup ViewModel;

        public AutoSearchDevicePopup(List<VmAutoSearchDevicePopup.CandidatePrinter> printers)
        {
            InitializeComponent();
            ViewModel = new VmAutoSearchDevicePopup(this, printers);
            // The callback is assigned before Initialize runs, so it is already in place for any
            // alert raised there; it does nothing when no main page exists.
            ViewModel._displayAlert = async (title, message, cancel) =>
            {
                await Dispatcher.DispatchAsync(async () =>
                {
                    if (Application.Current?.MainPage == null) return;
                    // ポップアップが開いている影響で通常実行だとエラーになるので0.1秒ほど待つ(ポップアップは現在閉じモーションのさなか)
                    await Task.Delay(100);
                    await Application.Current.MainPage.DisplayAlert(title, message, cancel);
                });
            };
            BindingContext = ViewModel;
            ViewModel.Initialize();
            // The sizes follow the display's density once the popup is on screen.
            Loaded += (s, e) => ViewModel.UpdateContentsSize(DeviceDisplay.MainDisplayInfo.Density);
        }

        void OnOkButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            // Hovering sets the lighter OK colour, and leaving restores the base value.
            ViewModel.OkButtonColor = "#7F9FD6";
        }

        void OnOkButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.OkButtonColor = "#4472C4";
        }

        void OnCancelButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            // The Cancel button follows the same hover pattern as OK.
            ViewModel.CancelButtonColor = "#a4a4a4";
        }

        void OnCancelButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.CancelButtonColor = Colors.Gray;
        }
    }
}
