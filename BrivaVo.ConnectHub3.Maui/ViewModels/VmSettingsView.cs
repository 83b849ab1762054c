/*
 * Backs the settings view of one registered printer, which it is given as a PrinterModel. The
 * constructor uses the printer's port to decide whether the IP address field or the USB driver
 * picker is shown, and starts loading drivers in the USB case. It then fills the display and
 * subscribes to the model's changes so the display follows them. A check by address or by driver
 * stores the port it confirms in _checkedPort and enables OK, and OKClicked writes that port to
 * the model. Connecting and deleting go through the printer commander. OK, Cancel and a successful
 * delete each end through Close, which unsubscribes from the model before calling the close
 * callback.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// A registered printer's settings: what it is, how it is reached (its IP address or USB
    /// driver, which can be checked and changed), connecting it and removing it.
    /// </summary>
    public partial class VmSettingsView : ViewModel
    {
        /// <summary>
        /// A Segoe MDL2 glyph and its colour.
        /// </summary>
        public class StatusIcon
        {
            /// <summary>
            /// Both properties are init-only, so ShowPrinter builds a new StatusIcon each time; the
            /// defaults are an empty glyph in gray.
            /// </summary>
            public string IconString { get; init; } = string.Empty;
            public Color IconColor { get; init; } = Colors.Gray;
        }

        /// <summary>
        /// This is the printer shown; its PropertyChanged event is followed from construction until
        /// Close.
        /// </summary>
        private readonly PrinterModel _printerModel;
        private readonly Action _close;
        private readonly Action<string, string, string> _showMessage;
        private readonly Func<string, string, string, string, Task<bool>> _showConfirm;

        /// <summary>
        /// The port a successful check found for this printer; OK gives it to the printer.
        /// </summary>
        private object _checkedPort;

        /// <summary>
        /// The driver list the view started; the USB check waits for it.
        /// </summary>
        private readonly Task _gettingUSBDrivers = Task.CompletedTask;

        /// <summary>
        /// Filled from the printer's port when that port is an address; the address check reads
        /// whatever value is typed here.
        /// </summary>
        [ObservableProperty]
        private IPAddress _iPAddress = new IPAddress(new byte[] { 0, 0, 0, 0 });

        /// <summary>
        /// The constructor sets this and IsShowUSBDirver once, from the type of the port, so
        /// exactly one of the two is true.
        /// </summary>
        [ObservableProperty]
        private bool _isShowIpAddress;

        [ObservableProperty]
        private bool _isShowUSBDirver;

        [ObservableProperty]
        private ObservableCollection<VmRegisterPrinterView.DriverName> _uSBDriverList = new();

        /// <summary>
        /// -1 while no driver is chosen; the USB check treats any index outside the list as not
        /// found.
        /// </summary>
        [ObservableProperty]
        private int _selectedDriverIndex = -1;

        [ObservableProperty]
        private StatusIcon _connectStatusIcon = new StatusIcon();

        [ObservableProperty]
        private string _printerStatus = string.Empty;

        [ObservableProperty]
        private string _modelName = string.Empty;

        [ObservableProperty]
        private string _serialNumber = string.Empty;

        [ObservableProperty]
        private string _firmwareVersion = string.Empty;

        [ObservableProperty]
        private string _connectionSettingsLabel = string.Empty;

        /// <summary>
        /// ShowPrinter shows this only for the INCHARGE and OTHER settings.
        /// </summary>
        [ObservableProperty]
        private bool _isShowRegisterPrinter;

        [ObservableProperty]
        private bool _isEnableRegisterPrinter = true;

        /// <summary>
        /// Each check turns this off at its start and turns it back on only when it confirms this
        /// printer.
        /// </summary>
        [ObservableProperty]
        private bool _isEnableOKButton = true;

        [ObservableProperty]
        private object _checkPrinterButtonColor = Colors.Transparent;

        [ObservableProperty]
        private object _registerPrinterButtonColor = Colors.Transparent;

        [ObservableProperty]
        private object _deletePrinterButtonColor = Colors.Transparent;

        [ObservableProperty]
        private object _okButtonColor = "#4472C4";

        [ObservableProperty]
        private object _cancelButtonColor = "#4472C4";

        /// <summary>
        /// These layout sizes are bound by the view, and no code in this class changes them.
        /// </summary>
        [ObservableProperty] private double _viewArea = 1000;
        [ObservableProperty] private double _textSizeL = 25;
        [ObservableProperty] private double _textSizeM = 20;
        [ObservableProperty] private double _textSizeS = 15;
        [ObservableProperty] private double _spaceLL = 50;
        [ObservableProperty] private double _spaceL = 40;
        [ObservableProperty] private double _spaceM = 30;
        [ObservableProperty] private double _spaceSS = 10;
        [ObservableProperty] private double _spaceSSS = 5;
        [ObservableProperty] private double _buttonHeight = 40;
        [ObservableProperty] private double _buttonWidth = 150;
        [ObservableProperty] private double _buttonConnectionWidth = 250;
        [ObservableProperty] private double _buttonDisconnectWidth = 250;
        [ObservableProperty] private double _descriptionArea = 600;
        [ObservableProperty] private double _pickerScale = 1;
        [ObservableProperty] private double _searchButtonScale = 1;
        [ObservableProperty] private Thickness _margin1 = new Thickness(0);
        [ObservableProperty] private Thickness _margin2 = new Thickness(0, 10, 0, 0);
        [ObservableProperty] private Thickness _margin3 = new Thickness(10, 0, 0, 0);

        /// <summary>
        /// showMessage takes title, message and button; showConfirm title, message, accept and
        /// cancel, and gives whether it was accepted.
        /// </summary>
        public VmSettingsView(PrinterModel printerModel, Action close, Action<string, string, string> showMessage, Func<string, string, string, string, Task<bool>> showConfirm)
        {
            _printerModel = printerModel;
            _close = close;
            _showMessage = showMessage;
            _showConfirm = showConfirm;

            // Any port that is not an IPAddress is treated as USB. In that case the picker is
            // shown, and the driver list starts loading without being awaited; its task is kept
            // for the USB check.
            var port = _printerModel.GetPort();
            IsShowIpAddress = port is IPAddress;
            IsShowUSBDirver = !IsShowIpAddress;
            if (port is IPAddress address)
            {
                IPAddress = address;
            }
            else
            {
                _gettingUSBDrivers = GetUSBDriverList();
            }
            // The display is filled once here, and the handler subscribed next refreshes it
            // whenever the model changes.
            ShowPrinter();
            _printerModel.PropertyChanged += OnPrinterModelPropertyChanged;
        }

        /// <summary>
        /// Ignores which property changed and rebuilds the whole display.
        /// </summary>
        private void OnPrinterModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ShowPrinter();
        }

        /// <summary>
        /// Model, serial, firmware and state come from the printer's parameters; the rest from the
        /// model.
        /// </summary>
        private void ShowPrinter()
        {
            ModelName = Parameter("model");
            SerialNumber = Parameter("serial");
            FirmwareVersion = Parameter("firmware");

            // Each connection status picks a glyph and a colour. CLOSE, ErrorDisconnect and
            // Offline share the red icon, and any status not listed gets the gray default.
            var status = _printerModel.ConnectionStatus;
            ConnectStatusIcon = status switch
            {
                PrinterConnectStatusEnum.Online => new StatusIcon { IconString = "\uE73E", IconColor = Colors.LimeGreen },
                PrinterConnectStatusEnum.Unstable => new StatusIcon { IconString = "\uE7BA", IconColor = Colors.Orange },
                PrinterConnectStatusEnum.CLOSE or PrinterConnectStatusEnum.ErrorDisconnect or PrinterConnectStatusEnum.Offline => new StatusIcon { IconString = "\uE711", IconColor = Colors.Red },
                _ => new StatusIcon { IconString = "\uE9CE", IconColor = Colors.Gray },
            };
            var statusText = status switch
            {
                PrinterConnectStatusEnum.Online => Resources.SettingsView_Online,
                PrinterConnectStatusEnum.Unstable => Resources.SettingsView_Unstable,
                PrinterConnectStatusEnum.CLOSE or PrinterConnectStatusEnum.ErrorDisconnect or PrinterConnectStatusEnum.Offline => Resources.SettingsView_Offline,
                _ => Resources.SettingsView_NotConnected,
            };
            var state = Parameter("state");
            // The printer's own state is added only while it is online. For example, Online with
            // the state "printing" shows the online text followed by the printing text in
            // brackets, and an unlisted state is shown as its raw value.
            if (status == PrinterConnectStatusEnum.Online && !string.IsNullOrEmpty(state))
            {
                var stateText = state switch
                {
                    "idle" => Resources.SettingsView_StateIdle,
                    "printing" => Resources.SettingsView_StatePrinting,
                    "paused" => Resources.SettingsView_StatePaused,
                    _ => state,
                };
                statusText = $"{statusText} ({stateText})";
            }
            PrinterStatus = statusText;

            var settings = _printerModel.ConnectionSettings;
            // Any settings value other than INCHARGE, OTHER and Unsupported reads as connected.
            ConnectionSettingsLabel = settings switch
            {
                PrinterConnectSettingsEnum.INCHARGE => Resources.SettingsView_InCharge,
                PrinterConnectSettingsEnum.OTHER => Resources.SettingsView_OtherHub,
                PrinterConnectSettingsEnum.Unsupported => Resources.SettingsView_Unsupported,
                _ => Resources.SettingsView_Connected,
            };
            IsShowRegisterPrinter = settings == PrinterConnectSettingsEnum.INCHARGE || settings == PrinterConnectSettingsEnum.OTHER;
        }

        private string Parameter(string name)
        {
            // The ?. and ?? turn a null parameter into an empty string, so a missing value leaves
            // its label blank.
            return _printerModel.Parameter.GetParameter(name)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Asks the address in the form who answers there; only this printer may be given it.
        /// </summary>
        [RelayCommand]
        private async Task CheckConnectionClicked()
        {
            // OK is disabled and any earlier confirmed port is forgotten first, so a failed check
            // cannot leave an older port for OK to apply.
            SetOKButtonEnabled(false);
            _checkedPort = null;
            var address = IPAddress;
            var found = await Task.Run(() => DIContainer.DLLManagerInstance().EVLEBEXSearch(address));
            // There are three outcomes: this printer's machine id answered; another device
            // answered, and its id goes into the message; or nothing answered.
            var machineid = found["machineid"]?.ToString();
            if (found["result"]?.ToObject<bool>() == true && machineid == _printerModel.MachineID)
            {
                _checkedPort = address;
                SetOKButtonEnabled(true);
                _showMessage?.Invoke(Resources.Settings, Resources.SettingsView_FoundMsg, "OK");
            }
            else if (found["result"]?.ToObject<bool>() == true)
            {
                _showMessage?.Invoke(Resources.Settings, string.Format(Resources.SettingsView_OtherDeviceMsg, machineid), "OK");
            }
            else
            {
                _showMessage?.Invoke(Resources.Settings, Resources.SettingsView_NotFoundMsg, "OK");
            }
        }

        /// <summary>
        /// The USB printer drivers installed, for the picker; the first is chosen.
        /// </summary>
        private async Task GetUSBDriverList()
        {
            var drivers = new List<string>();
            try
            {
                // Runs the driver query off the calling thread; a failure is only logged and
                // leaves an empty picker with the index at -1.
                drivers = await Task.Run(() => DIContainer.DLLManagerInstance().USBDriverList());
            }
            catch (Exception ex)
            {
                Log.logger.Info($"USB driver list failed: {ex.Message}");
            }
            USBDriverList = new ObservableCollection<VmRegisterPrinterView.DriverName>(drivers.Select(driver => new VmRegisterPrinterView.DriverName(driver)));
            SelectedDriverIndex = USBDriverList.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Looks for this printer behind the USB printer driver chosen in the picker.
        /// </summary>
        [RelayCommand]
        private async Task CheckPrinterConnectionByUSB()
        {
            SetOKButtonEnabled(false);
            _checkedPort = null;
            // Waits for the driver list that the constructor started; when the port is an address
            // this task is already complete.
            await _gettingUSBDrivers;
            // An index outside the list skips the search. A driver behind which a different
            // printer answers counts as not found, and unlike the address check, the other device
            // is not named.
            if (0 <= SelectedDriverIndex && SelectedDriverIndex < USBDriverList.Count)
            {
                var found = await DIContainer.DLLManagerInstance().USBSearchPrinterByDriverName(USBDriverList[SelectedDriverIndex].Name);
                if (found.result && found.machineid == _printerModel.MachineID)
                {
                    // For USB, the port kept is the symbolic name that the search returns, not the
                    // driver name.
                    _checkedPort = found.symbolicname;
                }
            }
            if (_checkedPort != null)
            {
                SetOKButtonEnabled(true);
                _showMessage?.Invoke(Resources.Settings, Resources.SettingsView_FoundMsg, "OK");
            }
            else
            {
                _showMessage?.Invoke(Resources.Settings, Resources.SettingsView_NotFoundMsg, "OK");
            }
        }

        /// <summary>
        /// Connects the printer: the hub keeps in touch with it and reconnects by itself.
        /// </summary>
        [RelayCommand]
        private async Task RegisterPrinter()
        {
            // The button stays disabled while the request runs and is enabled again in finally,
            // even if the request throws.
            IsEnableRegisterPrinter = false;
            try
            {
                // Asks the printer commander to switch the printer to AutoReconnect. A false reply
                // shows the failure message, and the display is refreshed either way.
                if (!await DIContainer.PrinterCommanderInstance().RequestChangePrinterConnectSetting(_printerModel, PrinterConnectSettingsEnum.AutoReconnect, true))
                {
                    _showMessage?.Invoke(Resources.Settings, Resources.SettingsView_ConnectFailedMsg, "OK");
                }
                ShowPrinter();
            }
            finally
            {
                IsEnableRegisterPrinter = true;
            }
        }

        /// <summary>
        /// After the user agrees, removes the printer from the hub and from the cloud, and closes.
        /// </summary>
        [RelayCommand]
        private async Task DeletePrinter()
        {
            // The confirmation names the printer by its nickname, or by its machine id when it has
            // no nickname.
            var name = string.IsNullOrEmpty(_printerModel.Nickname) ? _printerModel.MachineID : _printerModel.Nickname;
            // Without a confirm callback, or if the user declines, nothing is deleted.
            if (_showConfirm == null || !await _showConfirm(Resources.DisconnectDevice, string.Format(Resources.SettingsView_DeleteConfirmMsg, name), Resources.DisconnectThisDevice, Resources.Cancel))
            {
                return;
            }
            // If the commander's delete fails, the view stays open and the event scheduler is left
            // unchanged.
            if (!await DIContainer.PrinterCommanderInstance().DeletePrinter(_printerModel.MachineID))
            {
                _showMessage?.Invoke(Resources.DisconnectDevice, Resources.SettingsView_DeleteFailedMsg, "OK");
                return;
            }
            // The event scheduler drops the printer only after the commander's delete has
            // succeeded.
            DIContainer.EventSchedulerInstance().DeletePrinter(_printerModel.MachineID);
            Close();
        }

        /// <summary>
        /// Gives the printer the port the last check found, if any, and closes.
        /// </summary>
        [RelayCommand]
        private void OKClicked()
        {
            // Without a confirmed check, OK closes the view and leaves the port as it was.
            if (_checkedPort != null)
            {
                _printerModel.SetPort(_checkedPort);
            }
            Close();
        }

        [RelayCommand]
        private void CancelClicked()
        {
            Close();
        }

        private void Close()
        {
            // Unsubscribing stops the model from calling back into a closed view and from keeping
            // this object alive through the event.
            _printerModel.PropertyChanged -= OnPrinterModelPropertyChanged;
            _close?.Invoke();
        }

        private void SetOKButtonEnabled(bool enabled)
        {
            IsEnableOKButton = enabled;
            // Uses one colour string when the button is enabled and another when it is disabled,
            // and binds the chosen one as the button colour.
            OkButtonColor = enabled ? "#4472C4" : "#D3DEF1";
        }
    }
}
