using System;
using System.Collections.Generic;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;


#if MACCATALYST
using UIKit;
#endif

namespace BrivaVo.ConnectHub3.Maui.Views
{
    /// <summary>
    /// Register Printer View
    /// </summary>
    public partial class RegisterPrinterView : ContentView
    {
        private readonly VmRegisterPrinterView ViewModel;

        private Dictionary.USBDriverPicker usbDriverPicker;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="close">Process when panel closes</param>
        public RegisterPrinterView(Action close)
        {
            InitializeComponent();
            DefineTemplate();

            if (DeviceInfo.Platform == DevicePlatform.MacCatalyst)
            {
                USBDetect.IsVisible = false;
            }

            Action<string, string, string> dispAlert = async (title, message, cancel) =>
            {
                await Dispatcher.DispatchAsync(async () =>
                {
                    if (Application.Current == null || Application.Current.MainPage == null)
                    {
                        return;
                    }
                    // Wait for the ViewModel to close the panel then MessageBox appears.
                    await Task.Delay(100);

                    await Application.Current.MainPage.DisplayAlert(title, message, cancel);
                });
            };
            //ViewModel
            ViewModel = new VmRegisterPrinterView(close, dispAlert);
            this.BindingContext = ViewModel;
            ViewModel.ShowDriverDownload += () => Dispatcher.DispatchAsync(async () =>
            {
                var popWindow = new DirverDownloadWindow();
                if (Application.Current == null || Application.Current.MainPage == null)
                {
                    return;
                }
                await Application.Current.MainPage.ShowPopupAsync(popWindow);
            });
        }

        private void AutoDetect_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (e.Value && ViewModel != null)
            {
                ViewModel.IsEnableRegisterButton = false;

                ViewModel.IsVisibleBackButton = true;
                ViewModel.IsEnableBackButton = false;
                ViewModel.processingMdnsSearch = ViewModel.SearchPrinterByMDNS();
            }
        }

        private void NetworkDetect_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (e.Value && ViewModel != null)
            {
                ViewModel.IsEnableRegisterButton = false;

                ViewModel.IsVisibleBackButton = true;
                ipaddress.IsFocusedFirstSegment = true;
            }
        }

        private void USBDetect_CheckedChanged(object sender, CheckedChangedEventArgs e)
        {
            if (e.Value && ViewModel != null)
            {
                ViewModel.IsEnableRegisterButton = true;

                ViewModel.IsVisibleBackButton = true;
                ViewModel.processingGetUSBDrivers = ViewModel.GetUSBDriverList();
            }
        }

        private object GetControlColor()
        {
            if (Application.Current?.UserAppTheme == AppTheme.Dark)
            {
                return Color.FromArgb("#E2E2E2");
            }
            else if (Application.Current?.UserAppTheme == AppTheme.Light)
            {
                return Color.FromArgb("#595959");
            }
            else if (Application.Current?.RequestedTheme == AppTheme.Dark)
            {
                return Color.FromArgb("#E2E2E2");
            }

            return Color.FromArgb("#595959");
        }
        private void OnBackButtonPointerEntered(object sender, PointerEventArgs e)
        {
            ViewModel.BackButtonColor = GetControlColor();
        }

        private void OnBackButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.BackButtonColor = Colors.Transparent;
        }

        private void OnSearchButtonPointerEntered(object sender, PointerEventArgs e)
        {
            ViewModel.SearchButtonColor = GetControlColor();
        }

        private void OnSearchButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.SearchButtonColor = Colors.Transparent;
        }

        private void OnDLDriverLinkPointerEntered(object sender, PointerEventArgs e)
        {
            ViewModel.DownloadDriverLinkColor = GetControlColor();
        }

        private void OnDLDriverLinkPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.DownloadDriverLinkColor = Colors.Transparent;
        }
        /// <summary>
        /// Register button mouse enter processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRegisterButtonPointerEntered(object sender, PointerEventArgs e)
        {
            ViewModel.RegisterButtonColor = "#7F9FD6";
        }
        /// <summary>
        /// Register button mouse leave processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRegisterButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.RegisterButtonColor = "#4472C4";
        }
        /// <summary>
        /// Cancel button mouse enter processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancelButtonPointerEntered(object sender, PointerEventArgs e)
        {
            if (sender is Microsoft.Maui.Controls.Button b)
            {
                // Only change color when visible
                if (!b.IsVisible)
                {
                    return;
                }

                ViewModel.CancelButtonColor = "#a4a4a4";
            }
        }
        /// <summary>
        /// Cancel button mouse leave processing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCancelButtonPointerExited(object sender, PointerEventArgs e)
        {
            ViewModel.CancelButtonColor = Colors.Gray;
        }
    }
}
