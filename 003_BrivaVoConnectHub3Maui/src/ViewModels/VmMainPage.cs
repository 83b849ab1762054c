using System.ComponentModel;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrivaVo.CommonUtility;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Utility;
using Microsoft.Extensions.DependencyInjection;
using BrivaVo.ConnectHub3.Maui.Models;
using BrivaVo.ConnectHub3.Maui.Utility;
using BrivaVo.ConnectHub3.Maui.Views;
using static BrivaVo.ConnectHub3.Maui.ViewModels.MainPage;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Types the main page's lists show.
    /// </summary>
    public static partial class MainPage
    {
        /// <summary>
        /// One registered printer in the list.
        /// </summary>
        public partial class PrinterListItem : ViewModel
        {
            public PrinterListItem(PrinterModel model, bool isPinned)
            {
                Machineid = model.MachineID;
                Name = string.IsNullOrEmpty(model.Nickname) ? model.MachineID : model.Nickname;
                Status = model.Parameter.GetParameter("state")?.ToString() ?? model.ConnectionStatus.ToString();
                IsPinned = isPinned;
            }

            public string Machineid { get; }
            public string Name { get; }
            public string Status { get; }
            public bool IsPinned { get; }

            [ObservableProperty]
            private object _machineImageColor = Colors.Transparent;
        }
    }

    /// <summary>
    /// Main画面: the registered printers (pinned first, filtered by the search text), the carousel
    /// of their plug-in controls, the overview area and the popups the hub raises.
    /// </summary>
    public partial class VmMainPage : ViewModel
    {
        public event Action<Popup> ShowPopup;
        public event Action<Popup> ClosePopup;
        public event Action<string> ShowWhatsNew;
        public event Action<string> AddPinnedKey;
        public event Action<string> RemovePinnedKey;
        public event Action CarouselNext;
        public event Action CarouselPrev;
        public event Func<Action, bool> CreateRegisterPrinterWindow;
        public event Func<Action, bool> CreateSettingsWindow;
        public event Action<View> OpenOverView;
        public event Action<string> OpenWhatsNewInBrowser;
        public event Action<string> ShowCarouselFromList;
        public event Action<string> ReloadCarouselView;
        public event Action<string> SwitchPage;
        public event Action<Action> ShowUpdateWindow;
        public event Action<Action> ShowRebootWarningWindow;

        /// <summary>
        /// Puts a view in the overview area; the page sets it.
        /// </summary>
        public Action<View> ShowOverviewContentView;

        /// <summary>
        /// Machine ids of the pinned printers, kept as EventScheduler.PinnedPrinters.
        /// </summary>
        public List<string> pinnedKeys = new List<string>();

        public View MainPageOverviewContentView { get; set; }

        public bool OverviewFocused { get; set; }

        [ObservableProperty] private List<PrinterListItem> _printerListForShowing = new();
        [ObservableProperty] private List<PrinterListItem> _printerListForShowingPinned = new();
        [ObservableProperty] private View _carouselContent;
        [ObservableProperty] private string _carouselTitle = string.Empty;
        [ObservableProperty] private bool _isCarouselView;
        [ObservableProperty] private string _accountName = string.Empty;
        [ObservableProperty] private bool _isUpdateAvailable;

        [ObservableProperty] private object _addDeviceButtonColor = Colors.Transparent;
        [ObservableProperty] private object _settingsButtonColor = Colors.Transparent;
        [ObservableProperty] private object _firmwareUpdateButtonColor = Colors.Transparent;
        [ObservableProperty] private object _accountIconColor = Colors.Green;
        [ObservableProperty] private object _userSettingsButtonColor = Colors.Transparent;
        [ObservableProperty] private object _carouselViewButtonColor = Colors.Transparent;
        [ObservableProperty] private object _listViewButtonColor = Colors.Transparent;
        [ObservableProperty] private object _nextMachineButtonColor = Colors.Transparent;
        [ObservableProperty] private object _prevMachineButtonColor = Colors.Transparent;
        [ObservableProperty] private object _signOutButtonColor = Colors.Transparent;
        [ObservableProperty] private object _detailsButtonColor = Colors.White;

        private string _searchText = string.Empty;
        private readonly Dictionary<string, CommonUtilityControl> _controls = new();
        private List<string> _carouselOrder = new();
        private int _carouselIndex;

        public void Initialize()
        {
            var scheduler = DIContainer.EventSchedulerInstance();
            pinnedKeys = scheduler.PinnedPrinters.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged += (s, e) => _ = UpdatePrinterList(null);
            scheduler.PropertyChanged += SchedulerPropertyChanged;
            _ = UpdatePrinterList(null);
            _ = ShowAccount();
            CheckUpdate();
            _ = CheckWhatsNew();
            _ = ShowNewlyFoundDevices();
            // The default plug-ins bring their controls once, for the whole hub.
            _ = Task.Run(async () =>
            {
                var dlls = await DIContainer.Services.GetRequiredService<IDLLManagerInitializer>().GetDefaultDllVersions();
                foreach (var dll in dlls.Keys)
                {
                    await DIContainer.DLLManagerInstance().CreateDefaultModuleControl(dll, new object[] { DIContainer.SQLiteAccessorInstance() });
                }
            });
        }

        private void SchedulerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Core.Scheduler.EventScheduler.IsExistsLatestCunnectHubVersion) || e.PropertyName == nameof(Core.Scheduler.EventScheduler.IsExistsLatestDllVersion))
            {
                CheckUpdate();
            }
        }

        /// <summary>
        /// A newer hub or newer plug-ins: the update window.
        /// </summary>
        private void CheckUpdate()
        {
            var scheduler = DIContainer.EventSchedulerInstance();
            IsUpdateAvailable = scheduler.IsExistsLatestCunnectHubVersion || scheduler.IsExistsLatestDllVersion;
            if (IsUpdateAvailable)
            {
                ShowUpdateWindow?.Invoke(() => { });
            }
        }

        /// <summary>
        /// What's New opens by itself when the user wants it and the page changed since it was read.
        /// </summary>
        private async Task CheckWhatsNew()
        {
            if (!DIContainer.EventSchedulerInstance().IsCheckWhatsNew)
            {
                return;
            }
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var hash = HashGenerator.GenerateHash(await client.GetStringAsync(ProductPages.WhatsNew));
                if (hash != Preferences.Default.Get("WhatsNewHash", string.Empty))
                {
                    ShowWhatsNew?.Invoke(ProductPages.WhatsNew);
                }
            }
            catch (Exception ex)
            {
                Log.logger.Info($"What's New not checked: {ex.Message}");
            }
        }

        /// <summary>
        /// Printers on the network that were never registered nor shown before: the auto-found popup.
        /// </summary>
        private async Task ShowNewlyFoundDevices()
        {
            var devices = VmAutoSearchDevicePopup.NewlyFoundDevices(await DIContainer.DLLManagerInstance().EVLEBEXSearchBymDNS());
            if (devices.Count > 0)
            {
                await Application.Current.Dispatcher.DispatchAsync(() => ShowPopup?.Invoke(new AutoSearchDevicePopup(devices)));
            }
        }

        private async Task ShowAccount()
        {
            var context = await DIContainer.AccountManagerInstance().CompanyContext();
            AccountName = string.IsNullOrEmpty(context.EmailAddress) ? context.CompanyName : context.EmailAddress;
        }

        /// <summary>
        /// Rebuilds both lists from the registered printers. search null keeps the current text;
        /// savePinned stores pinnedKeys.
        /// </summary>
        public Task UpdatePrinterList(string search, bool savePinned = false)
        {
            _searchText = search ?? _searchText;
            if (savePinned)
            {
                DIContainer.EventSchedulerInstance().PinnedPrinters = string.Join(",", pinnedKeys);
            }
            var printers = DIContainer.PrinterCommanderInstance().PrinterList.Values
                .Where(p => string.IsNullOrEmpty(_searchText)
                    || p.MachineID.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
                    || (p.Nickname?.Contains(_searchText, StringComparison.OrdinalIgnoreCase) ?? false))
                .ToList();
            PrinterListForShowingPinned = printers.Where(p => pinnedKeys.Contains(p.MachineID)).Select(p => new PrinterListItem(p, true)).ToList();
            PrinterListForShowing = printers.Where(p => !pinnedKeys.Contains(p.MachineID)).Select(p => new PrinterListItem(p, false)).ToList();
            _carouselOrder = PrinterListForShowingPinned.Concat(PrinterListForShowing).Select(p => p.Machineid).ToList();
            return Task.CompletedTask;
        }

        [RelayCommand]
        private void Pin(string machineid) => AddPinnedKey?.Invoke(machineid);

        [RelayCommand]
        private void Unpin(string machineid) => RemovePinnedKey?.Invoke(machineid);

        [RelayCommand]
        private void SelectPrinter(string machineid) => ShowCarouselFromList?.Invoke(machineid);

        /// <summary>
        /// Shows the printer's plug-in control, created the first time it is shown.
        /// </summary>
        public async void ShowSelectedPrinter(string machineid)
        {
            if (!DIContainer.PrinterCommanderInstance().PrinterList.TryGetValue(machineid, out var model))
            {
                return;
            }
            if (!_controls.TryGetValue(machineid, out var control))
            {
                var dll = Path.GetFileName(model.GetType().Assembly.Location);
                control = await DIContainer.DLLManagerInstance().CreateSubModuleControl(dll, new object[] { DIContainer.SQLiteAccessorInstance(), model }) as CommonUtilityControl;
                if (control == null)
                {
                    return;
                }
                _controls[machineid] = control;
                await control.Initialize();
            }
            _carouselIndex = Math.Max(0, _carouselOrder.IndexOf(machineid));
            CarouselContent = control;
            CarouselTitle = control.GetMenuString();
            IsCarouselView = true;
        }

        /// <summary>
        /// Creates the printer's control anew, then shows it.
        /// </summary>
        public void ReloadCarousel(string machineid)
        {
            if (_controls.Remove(machineid, out var control))
            {
                control.Dispose();
            }
            ShowSelectedPrinter(machineid);
        }

        [RelayCommand]
        private void Next() => MoveCarousel(1);

        [RelayCommand]
        private void Prev() => MoveCarousel(-1);

        private void MoveCarousel(int step)
        {
            if (_carouselOrder.Count == 0)
            {
                return;
            }
            _carouselIndex = (_carouselIndex + step + _carouselOrder.Count) % _carouselOrder.Count;
            ShowCarouselFromList?.Invoke(_carouselOrder[_carouselIndex]);
            (step > 0 ? CarouselNext : CarouselPrev)?.Invoke();
        }

        [RelayCommand]
        private void ListView() => IsCarouselView = false;

        [RelayCommand]
        private void CarouselView()
        {
            if (_carouselOrder.Count > 0)
            {
                ShowCarouselFromList?.Invoke(_carouselOrder[Math.Min(_carouselIndex, _carouselOrder.Count - 1)]);
            }
        }

        [RelayCommand]
        private void AddDevice()
        {
            if (CreateRegisterPrinterWindow?.Invoke(CloseOverview) == true)
            {
                OpenOverView?.Invoke(MainPageOverviewContentView);
            }
        }

        [RelayCommand]
        private void Settings()
        {
            if (CreateSettingsWindow?.Invoke(CloseOverview) == true)
            {
                OpenOverView?.Invoke(MainPageOverviewContentView);
            }
        }

        /// <summary>
        /// A printer's settings in the overview area.
        /// </summary>
        [RelayCommand]
        private void PrinterSettings(string machineid)
        {
            if (DIContainer.PrinterCommanderInstance().PrinterList.TryGetValue(machineid, out var model))
            {
                OpenOverView?.Invoke(new SettingsView(model, CloseOverview));
            }
        }

        [RelayCommand]
        private void FirmwareUpdate() => ShowUpdateWindow?.Invoke(() => { });

        [RelayCommand]
        private void WhatsNew() => OpenWhatsNewInBrowser?.Invoke(ProductPages.WhatsNew);

        /// <summary>
        /// Asks for the restart the update needs.
        /// </summary>
        public void RequestRestart() => ShowRebootWarningWindow?.Invoke(() => { });

        [RelayCommand]
        private async Task SignOut()
        {
            await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
            await DIContainer.AccountManagerInstance().SignOut();
            SwitchPage?.Invoke("//WelcomePage");
        }

        /// <summary>
        /// The overview area is emptied and free for the next view.
        /// </summary>
        private void CloseOverview()
        {
            MainPageOverviewContentView = null;
            OverviewFocused = false;
            ShowOverviewContentView?.Invoke(new ContentView());
        }

        /// <summary>
        /// Closing the window hides the hub (it keeps running); a pointer on the page again means
        /// it is not closing after all, and the popups may show again.
        /// </summary>
        public void OnMouseMoveBeforeAppClosing()
        {
            if (Core.Application.IsAppClosing)
            {
                Core.Application.IsAppClosing = false;
            }
        }
    }
}
