/*
 * Drives the view for registering printers in one of three ways, all of which end in one shared
 * candidate list. SearchPrinterByMDNS fills the list with search results that are not already
 * registered. SearchPrinterByIP adds one ticked printer found at an address. GetUSBDriverList
 * fills the driver picker, and SearchPrinterByUSBDriver waits on that list and uses the chosen
 * driver. RegisterPrinter hands the ticked candidates to a VmAutoSearchDevicePopup and then closes
 * the view through the close callback. SetProcessing swaps the register button for the processing
 * icon while work runs, and Back resets the chosen way.
 */
using System.Collections.ObjectModel;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.ConnectHub3.Core.Utility;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Properties;
using CandidatePrinter = BrivaVo.ConnectHub3.Maui.ViewModels.VmAutoSearchDevicePopup.CandidatePrinter;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Registering printers: those the automatic search finds, the one at an IP address, or the
    /// one behind a USB printer driver. The ticked candidates are registered and the view closes.
    /// </summary>
    public partial class VmRegisterPrinterView : ViewModel
    {
        /// <summary>
        /// A USB printer driver the picker offers.
        /// </summary>
        public class DriverName
        {
            /// <summary>
            /// Keeps the driver name exactly as the driver list returned it.
            /// </summary>
            public DriverName(string name)
            {
                Name = name;
            }

            public string Name { get; }

            /// <summary>
            /// ToString gives back the name, so anything that shows the item as text shows the
            /// driver name.
            /// </summary>
            public override string ToString() => Name;
        }

        /// <summary>
        /// RegisterPrinter calls this after registering, and the Close command calls it directly.
        /// </summary>
        private readonly Action _close;
        /// <summary>
        /// Shows a title, a message and a button text, and is also handed to the popup that does
        /// the registering.
        /// </summary>
        private readonly Action<string, string, string> _displayAlert;

        /// <summary>
        /// The automatic search and the driver list the view last started.
        /// </summary>
        public Task processingMdnsSearch = Task.CompletedTask;
        /// <summary>
        /// Starts as a completed task, so awaiting it before any driver list has been started
        /// returns at once.
        /// </summary>
        public Task processingGetUSBDrivers = Task.CompletedTask;

        /// <summary>
        /// Raised only by the DownloadDriverList command; its handlers show the driver download.
        /// </summary>
        public event Action ShowDriverDownload;

        /// <summary>
        /// Every way shares this list: the searches add to it, Back and the USB paths clear it, and
        /// RegisterPrinter reads the ticked entries.
        /// </summary>
        [ObservableProperty] private ObservableCollection<CandidatePrinter> _candidatePrinterList = new();
        [ObservableProperty] private ObservableCollection<DriverName> _uSBDriverList = new();
        /// <summary>
        /// -1 means no driver is chosen; GetUSBDriverList sets 0 when it finds drivers, and the USB
        /// search rejects any index outside the list.
        /// </summary>
        [ObservableProperty] private int _selectedDriverIndex = -1;
        [ObservableProperty] private IPAddress _iPAddress = new IPAddress(new byte[] { 0, 0, 0, 0 });

        /// <summary>
        /// RegisterPrinter reads only USBRadioBtn; Back sets all three to false.
        /// </summary>
        [ObservableProperty] private bool _autoRadioBtn;
        [ObservableProperty] private bool _networkRadioBtn;
        [ObservableProperty] private bool _uSBRadioBtn;
        [ObservableProperty] private bool _isVisibleBackButton;
        [ObservableProperty] private bool _isEnableBackButton = true;
        [ObservableProperty] private bool _isVisibleRegisterButton = true;
        /// <summary>
        /// Starts off; a finished automatic search or a printer found by address turns it on, and
        /// Back turns it off again.
        /// </summary>
        [ObservableProperty] private bool _isEnableRegisterButton;
        [ObservableProperty] private bool _isVisibleProcessingIcon;

        [ObservableProperty] private object _backButtonColor = Colors.Transparent;
        [ObservableProperty] private object _searchButtonColor = Colors.Transparent;
        [ObservableProperty] private object _downloadDriverLinkColor = Colors.Transparent;
        [ObservableProperty] private object _registerButtonColor = "#4472C4";
        [ObservableProperty] private object _cancelButtonColor = Colors.Gray;

        /// <summary>
        /// These layout sizes are bound by the view, and no code in this class changes them.
        /// </summary>
        [ObservableProperty] private double _viewArea = 1000;
        [ObservableProperty] private double _textSizeL = 25;
        [ObservableProperty] private double _textSizeM = 20;
        [ObservableProperty] private double _textSizeS = 15;
        [ObservableProperty] private double _spaceLLL = 60;
        [ObservableProperty] private double _spaceLL = 50;
        [ObservableProperty] private double _spaceL = 40;
        [ObservableProperty] private double _spaceM = 30;
        [ObservableProperty] private double _spaceS = 20;
        [ObservableProperty] private double _spaceSS = 10;
        [ObservableProperty] private double _spaceSSS = 5;
        [ObservableProperty] private double _backButtonHeight = 40;
        [ObservableProperty] private double _backButtonWidth = 40;
        [ObservableProperty] private double _buttonHeight = 40;
        [ObservableProperty] private double _buttonWidth = 150;
        [ObservableProperty] private double _buttonCornerRadius = 5;
        [ObservableProperty] private double _radioButtonScale = 1;
        [ObservableProperty] private double _checkBoxScale = 1;
        [ObservableProperty] private double _lineSpacing = 5;
        [ObservableProperty] private double _lineSpacing2 = 0;
        [ObservableProperty] private double _controlSpacing = 0;
        [ObservableProperty] private Thickness _margin1 = new Thickness(0, 0, 10, 0);
        [ObservableProperty] private Thickness _margin2 = new Thickness(0);
        [ObservableProperty] private Thickness _margin3 = new Thickness(10, 10, 0, 10);
        [ObservableProperty] private Thickness _margin4 = new Thickness(10, 0, 0, 0);

        /// <summary>
        /// displayAlert takes title, message and button.
        /// </summary>
        public VmRegisterPrinterView(Action close, Action<string, string, string> displayAlert)
        {
            _close = close;
            _displayAlert = displayAlert;
        }

        /// <summary>
        /// The automatic search: the printers it finds that are not registered become the
        /// candidates.
        /// </summary>
        public async Task SearchPrinterByMDNS()
        {
            // Clearing first keeps printers from an earlier search out of a repeated one.
            CandidatePrinterList.Clear();
            SetProcessing(true);
            try
            {
                var commander = DIContainer.PrinterCommanderInstance();
                // Each result becomes a candidate, but it is added only if its machine id is
                // neither registered with the printer commander nor already listed, so a printer
                // that answers twice appears once.
                foreach (var found in await DIContainer.DLLManagerInstance().EVLEBEXSearchBymDNS())
                {
                    var printer = CandidatePrinter.FromSearchResult(found);
                    if (!commander.PrinterList.ContainsKey(printer.Machineid) && !CandidatePrinterList.Any(p => p.Machineid == printer.Machineid))
                    {
                        CandidatePrinterList.Add(printer);
                    }
                }
            }
            finally
            {
                // This runs in finally, so the buttons come back even when the search throws; the
                // exception still reaches the caller.
                SetProcessing(false);
                IsEnableRegisterButton = true;
                IsEnableBackButton = true;
            }
        }

        /// <summary>
        /// Asks the address in the IP field who answers there; the printer found is a ticked
        /// candidate.
        /// </summary>
        [RelayCommand]
        private async Task SearchPrinterByIP()
        {
            // The address is read once here, so the background search uses the value from the
            // moment of the click.
            var address = IPAddress;
            SetProcessing(true);
            var found = await Task.Run(() => DIContainer.DLLManagerInstance().EVLEBEXSearch(address));
            SetProcessing(false);
            // A missing result and a false result both count as not found.
            if (found["result"]?.ToObject<bool>() != true)
            {
                _displayAlert?.Invoke("", Resources.SettingsView_NotFoundMsg, "OK");
                return;
            }
            var printer = CandidatePrinter.FromSearchResult(found);
            printer.IsCheck = true;
            // A candidate with the same machine id is replaced, so searching one address twice
            // leaves a single ticked entry; when there is no match, Remove gets null and the list
            // stays as it was.
            CandidatePrinterList.Remove(CandidatePrinterList.FirstOrDefault(p => p.Machineid == printer.Machineid));
            CandidatePrinterList.Add(printer);
            IsEnableRegisterButton = true;
        }

        /// <summary>
        /// The USB printer drivers installed, for the picker; the first is chosen.
        /// </summary>
        public async Task GetUSBDriverList()
        {
            // The candidate list is emptied because the USB way fills it only when registering.
            CandidatePrinterList.Clear();
            var drivers = new List<string>();
            try
            {
                // A failing driver query is only logged, which leaves the picker empty and the
                // index at -1.
                drivers = await Task.Run(() => DIContainer.DLLManagerInstance().USBDriverList());
            }
            catch (Exception ex)
            {
                Log.logger.Info($"USB driver list failed: {ex.Message}");
            }
            // A new collection replaces the old one, so the bound picker is notified through the
            // property change.
            USBDriverList = new ObservableCollection<DriverName>(drivers.Select(driver => new DriverName(driver)));
            SelectedDriverIndex = USBDriverList.Count > 0 ? 0 : -1;
        }

        /// <summary>
        /// Looks for the printer behind the chosen driver; found, it is the one ticked candidate.
        /// </summary>
        private async Task<bool> SearchPrinterByUSBDriver()
        {
            // Waits for a driver list that may still be loading, so the index is checked against
            // the full list.
            await processingGetUSBDrivers;
            if (SelectedDriverIndex < 0 || SelectedDriverIndex >= USBDriverList.Count)
            {
                _displayAlert?.Invoke("", Resources.RegisterPrinterView_SelectDriver, "OK");
                return false;
            }
            SetProcessing(true);
            var found = await DIContainer.DLLManagerInstance().USBSearchPrinterByDriverName(USBDriverList[SelectedDriverIndex].Name);
            SetProcessing(false);
            if (!found.result)
            {
                _displayAlert?.Invoke("", Resources.SettingsView_NotFoundMsg, "OK");
                return false;
            }
            // The USB way registers exactly one printer: any earlier candidates are dropped in
            // favour of the one found, which is already ticked.
            CandidatePrinterList.Clear();
            CandidatePrinterList.Add(new CandidatePrinter(found.machineid, found.version, found.dllname, found.symbolicname) { IsCheck = true });
            return true;
        }

        /// <summary>
        /// Registers the ticked candidates (by USB: the printer behind the chosen driver) as the
        /// auto-found popup does, then closes.
        /// </summary>
        [RelayCommand]
        private async Task RegisterPrinter()
        {
            // By USB the candidate comes from the driver search done here; a failed search has
            // already shown its own alert.
            if (USBRadioBtn && !await SearchPrinterByUSBDriver())
            {
                return;
            }
            // With no ticked candidate, the user is asked to choose one and nothing is registered.
            if (!CandidatePrinterList.Any(printer => printer.IsCheck))
            {
                _displayAlert?.Invoke("", Resources.PrinterUnselectMsg, "OK");
                return;
            }
            SetProcessing(true);
            IsEnableBackButton = false;
            // The popup does the registering: it gets a copy of the candidates and this view's
            // alert callback, with null as its first argument.
            await new VmAutoSearchDevicePopup(null, CandidatePrinterList.ToList()) { _displayAlert = _displayAlert }.RegisterPrinterAsync();
            SetProcessing(false);
            // The view closes only once the awaited registration has finished.
            _close?.Invoke();
        }

        /// <summary>
        /// Back to the choice of the three ways.
        /// </summary>
        [RelayCommand]
        private void Back()
        {
            // The candidates are cleared together with the three flags, so choosing a way again
            // starts from an empty list.
            AutoRadioBtn = false;
            NetworkRadioBtn = false;
            USBRadioBtn = false;
            CandidatePrinterList.Clear();
            IsVisibleBackButton = false;
            IsEnableRegisterButton = false;
        }

        [RelayCommand]
        private void Close()
        {
            _close?.Invoke();
        }

        [RelayCommand]
        private void DownloadDriverList()
        {
            ShowDriverDownload?.Invoke();
        }

        /// <summary>
        /// While a search or the registration runs, the processing icon stands for the register
        /// button.
        /// </summary>
        private void SetProcessing(bool processing)
        {
            // The register button and the processing icon are never visible at the same time.
            IsVisibleRegisterButton = !processing;
            IsVisibleProcessingIcon = processing;
        }
    }
}
