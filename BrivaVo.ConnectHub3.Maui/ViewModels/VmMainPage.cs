using System.Collections.Specialized;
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
using Newtonsoft.Json.Linq;
using static BrivaVo.ConnectHub3.Maui.ViewModels.MainPage;

namespace BrivaVo.ConnectHub3.Maui.ViewModels
{
    /// <summary>
    /// Types the main page's lists show.
    /// </summary>
    public static partial class MainPage
    {
        /// <summary>
        /// One registered printer in the list: its name and state follow the printer's model, its
        /// image is the icon of the printer's plug-in control.
        /// </summary>
        public partial class PrinterListItem : ViewModel
        {
            private readonly PrinterModel _model;

            public PrinterListItem(PrinterModel model, bool isPinned, Task<CommonUtilityControl> control)
            {
                _model = model;
                Machineid = model.MachineID;
                IsPinned = isPinned;
                _model.PropertyChanged += ModelPropertyChanged;
                _ = ShowIcon(control);
            }

            public string Machineid { get; }
            public string Name => string.IsNullOrEmpty(_model.Nickname) ? _model.MachineID : _model.Nickname;
            public string Status => _model.Parameter.GetParameter("state")?.ToString() ?? _model.ConnectionStatus.ToString();
            public bool IsPinned { get; }

            [ObservableProperty]
            private object _machineImageColor = Colors.Transparent;

            [ObservableProperty]
            private ImageSource _icon;

            /// <summary>
            /// The row stops following its printer once the list has dropped it.
            /// </summary>
            public void Release() => _model.PropertyChanged -= ModelPropertyChanged;

            private void ModelPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Status));
            }

            private async Task ShowIcon(Task<CommonUtilityControl> control)
            {
                var icon = (await control)?.GetIconImage() ?? Array.Empty<byte>();
                Icon = ImageSource.FromStream(() => new MemoryStream(icon));
            }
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
        private Popup _autoSearchPopup;

        public void Initialize()
        {
            var scheduler = DIContainer.EventSchedulerInstance();
            pinnedKeys = scheduler.PinnedPrinters.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged += PrinterListChanged;
            scheduler.PropertyChanged += SchedulerPropertyChanged;
            // The page outlives a sign-out: it shows whoever signs in next.
            var account = DIContainer.AccountManagerInstance();
            account.AddSignInChangedNotification(isSignIn => { if (isSignIn) _ = ShowAccount(); });
            account.AddSignOutNotification(SignedOut);
            account.AddSubscriptionPlanChangedNotification(NotifySubscription);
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

        /// <summary>
        /// A printer added or removed changes the lists. One added again (deleted and registered
        /// again, or registered over with its plug-in replaced) has a new model, so the control made
        /// for the old one is made anew.
        /// </summary>
        private void PrinterListChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            e.NewItems?.OfType<ObservableKeyValuePair<string, PrinterModel>>().Where(pair => _controls.ContainsKey(pair.Key)).ToList().ForEach(pair => ReloadCarouselView?.Invoke(pair.Key));
            Application.Current.Dispatcher.Dispatch(() => UpdatePrinterList(null));
        }

        /// <summary>
        /// The plan (the free one on sign-out) goes to the plug-ins' controls, as PutSubscription
        /// gives it to them.
        /// </summary>
        private void NotifySubscription(JObject plan)
        {
            foreach (var module in DIContainer.DLLManagerInstance().moduleList.ToList().OfType<CommonUtilityControl>())
            {
                module.NotifySubscription(plan);
            }
        }

        private void SchedulerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Core.Scheduler.EventScheduler.IsExistsLatestConnectHubVersion) || e.PropertyName == nameof(Core.Scheduler.EventScheduler.IsExistsLatestDllVersion))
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
            IsUpdateAvailable = scheduler.IsExistsLatestConnectHubVersion || scheduler.IsExistsLatestDllVersion;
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
                await Application.Current.Dispatcher.DispatchAsync(() => ShowPopup?.Invoke(_autoSearchPopup = new AutoSearchDevicePopup(devices)));
            }
        }

        private async Task ShowAccount()
        {
            var context = await DIContainer.AccountManagerInstance().CompanyContext();
            AccountName = string.IsNullOrEmpty(context.EmailAddress) ? context.CompanyName : context.EmailAddress;
        }

        /// <summary>
        /// Rebuilds both lists from the registered printers, on the UI thread. search null keeps the
        /// current text; savePinned stores pinnedKeys.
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
            PrinterListForShowingPinned.Concat(PrinterListForShowing).ToList().ForEach(item => item.Release());
            PrinterListForShowingPinned = printers.Where(p => pinnedKeys.Contains(p.MachineID)).Select(p => new PrinterListItem(p, true, GetControl(p))).ToList();
            PrinterListForShowing = printers.Where(p => !pinnedKeys.Contains(p.MachineID)).Select(p => new PrinterListItem(p, false, GetControl(p))).ToList();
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
        /// Shows the printer's plug-in control.
        /// </summary>
        public async void ShowSelectedPrinter(string machineid)
        {
            if (!DIContainer.PrinterCommanderInstance().PrinterList.TryGetValue(machineid, out var model))
            {
                return;
            }
            var control = await GetControl(model);
            if (control == null)
            {
                return;
            }
            _carouselIndex = Math.Max(0, _carouselOrder.IndexOf(machineid));
            CarouselContent = control;
            CarouselTitle = control.GetMenuString();
            IsCarouselView = true;
        }

        /// <summary>
        /// The printer's plug-in control, created on the UI thread the first time it is asked for.
        /// </summary>
        private async Task<CommonUtilityControl> GetControl(PrinterModel model)
        {
            if (!_controls.TryGetValue(model.MachineID, out var control))
            {
                var dll = Path.GetFileName(model.GetType().Assembly.Location);
                control = await DIContainer.DLLManagerInstance().CreateSubModuleControl(dll, new object[] { DIContainer.SQLiteAccessorInstance(), model }) as CommonUtilityControl;
                if (control == null)
                {
                    return null;
                }
                _controls[model.MachineID] = control;
                await control.Initialize();
            }
            return control;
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
            await DIContainer.AccountManagerInstance().SignOut();
        }

        /// <summary>
        /// Signed out, here or because the sign-in ran out: the popup this page opened goes, the hub
        /// leaves the IoT Hub, and the welcome page asks for a sign-in.
        /// </summary>
        private async void SignedOut(bool isSignIn)
        {
            if (_autoSearchPopup != null)
            {
                ClosePopup?.Invoke(_autoSearchPopup);
            }
            await DIContainer.IoTHubDevicesInstance().FinalizeIoTHub();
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
