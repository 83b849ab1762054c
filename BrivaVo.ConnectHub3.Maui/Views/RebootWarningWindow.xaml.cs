/*
 * Shows a reboot warning popup. The constructor builds its view model with the cancel callback,
 * initializes it and binds it as the binding context. Pointer enter and exit handlers give both
 * buttons a hover effect by changing color properties on that view model.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using BrivaVo.ConnectHub3.Maui;
using BrivaVo.ConnectHub3.Maui.ViewModels;
using System;

namespace BrivaVo.ConnectHub3.Maui.Views
{
    public partial class RebootWarningWindow : CommunityToolkit.Maui.Views.Popup
    {
        public readonly VmRebootWarningWindow viewmodel;

        public RebootWarningWindow(Action notifyCanceled)
        {
            InitializeComponent();

            this.viewmodel = new VmRebootWarningWindow(notifyCanceled);
            this.viewmodel.Initialize();
            this.BindingContext = this.viewmodel;
        }

        private void OnRebootButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            this.viewmodel.RebootButtonColor = "#7F9FD6";
        }

        private void OnRebootButtonPointerExited(object sender, PointerEventArgs e)
        {
            // Restores the reboot button's resting color, undoing the lighter shade set on pointer
            // enter.
            this.viewmodel.RebootButtonColor = "#4472C4";
        }

        private void OnCancelButtonPointerEnterd(object sender, PointerEventArgs e)
        {
            this.viewmodel.CancelButtonColor = "#a4a4a4";
        }

        private void OnCancelButtonPointerExited(object sender, PointerEventArgs e)
        {
            this.viewmodel.CancelButtonColor = Colors.Gray;
        }
    }
}
