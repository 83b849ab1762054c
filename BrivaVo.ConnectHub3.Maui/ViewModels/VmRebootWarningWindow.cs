using System.Diagnostics;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Properties;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Asks for the restart that applies an update: Reboot restarts the app, Cancel leaves it
    /// running.
    /// </summary>
    public partial class VmRebootWarningWindow : ViewModel
    {
        private readonly Action _notifyCanceled;

        [ObservableProperty]
        private string _description = string.Empty;

        [ObservableProperty]
        private string _rebootButtonStr = string.Empty;

        [ObservableProperty]
        private object _rebootButtonColor = "#4472C4";

        [ObservableProperty]
        private object _cancelButtonColor = Colors.Gray;

        [ObservableProperty]
        private double _sizeLL = 40.0;

        [ObservableProperty]
        private double _sizeL = 30.0;

        [ObservableProperty]
        private double _sizeM = 20.0;

        [ObservableProperty]
        private double _sizeS = 10.0;

        [ObservableProperty]
        private double _buttonHeight = 30.0;

        [ObservableProperty]
        private double _buttonWidth = 150.0;

        [ObservableProperty]
        private double _buttonFontSize = 18.0;

        [ObservableProperty]
        private double _descriptionAreaHeight = 100.0;

        [ObservableProperty]
        private double _descriptionAreaWidth = 550.0;

        [ObservableProperty]
        private Thickness _margin1 = new Thickness(0.0, 20.0, 0.0, 0.0);

        /// <summary>
        /// notifyCanceled runs when the user closes the window without restarting.
        /// </summary>
        public VmRebootWarningWindow(Action notifyCanceled)
        {
            _notifyCanceled = notifyCanceled;
        }

        public void Initialize()
        {
            Description = Resources.RebootWarningWindow_Description;
            RebootButtonStr = Resources.RebootWarningWindow_Reboot;
            RebootButtonColor = "#4472C4";
            CancelButtonColor = Colors.Gray;
        }

        /// <summary>
        /// Starts the running executable again with the same arguments, then ends this process.
        /// </summary>
        [RelayCommand]
        private void Reboot(Popup popup)
        {
            popup?.Close();
            try
            {
                var arguments = Environment.GetCommandLineArgs().ToList();
                var processPath = Environment.ProcessPath;
                // Run through the dotnet host, the first argument is the app's own assembly and
                // is passed on; an executable of its own gets only the arguments after its name.
                if (Path.GetFileNameWithoutExtension(processPath) != "dotnet")
                {
                    arguments.RemoveAt(0);
                }
                var startInfo = new ProcessStartInfo(processPath) { UseShellExecute = false };
                foreach (var argument in arguments)
                {
                    startInfo.ArgumentList.Add(argument);
                }
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Log.logger.Error($"Failed to restart the app: {ex.Message}");
                return;
            }
            Environment.Exit(0);
        }

        [RelayCommand]
        private void Cancel(Popup popup)
        {
            popup?.Close();
            _notifyCanceled?.Invoke();
        }
    }
}
