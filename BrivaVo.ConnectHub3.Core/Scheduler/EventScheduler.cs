/*
 * Runs a client's startup sequence as a resumable stage machine, then keeps it up to date with
 * background loops. SplashProcess walks SplashStage from INITIALIZE to FINISH. A failing step
 * parks the machine in a failure stage and returns false, and the next call moves back to that
 * step and retries it. On reaching FINISH it starts five cold periodic tasks that handle printer
 * discovery, version checks, nicknames and the subscription plan. Printers added to the
 * commander's PrinterList are hooked so that a change of connection method sends Initialize and
 * Sync requests, and those syncs feed a single timed connection check. Hub settings are rows in a
 * local table that are loaded at startup and rewritten by the property setters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Metadata;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;
using Microsoft.Azure.Devices;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Scheduler
{
    /// <summary>
    /// Raises change notifications through RaisePropertyChanged from its base class, so observers
    /// can follow SplashStage, the update flags and the UDP failure flag.
    /// </summary>
    public class EventScheduler : NotificationObject
    {
        /// <summary>
        /// The first ten members run in order on success, ending at FINISH. The last five are
        /// failure stages: SplashProcess returns false after setting one, and on the next call maps
        /// it back to the step to retry.
        /// </summary>
        public enum SplashProcessStage
        {
            INITIALIZE,
            LOAD_HUB_SETTINGS,
            ACCOUNT_CHECK,
            CHECK_CERTIFICATE,
            GET_SEND_GRID_API_KEY,
            SYNC_DEFAULT_DLL,
            CHECK_SUBSCRIPTION,
            INIT_PRINTER_COMMANDER,
            PRINTER_SEARCH,
            FINISH,
            NO_SIGNIN,
            NO_CERTIFICATE,
            FAILED_SYNC_DEFAULT_DLL,
            FAILED_INIT_PRINTER_COMMANDER,
            DEFAULT_DLL_TYPE_ERROR
        }

        private readonly IEventSchedulerInitializer _initializer;
        /// <summary>
        /// The periodic tasks are created unstarted here, and StartPeriodicProcess starts each one
        /// only while its status is still Created, so each loop runs at most once per instance.
        /// </summary>
        private readonly Task PeriodicPrinterCheckTask;
        private readonly Task PeriodicConnectHubVersionCheckTask;
        private readonly Task PeriodicDllVersionCheckTask;
        private readonly Task PeriodicNicknameCheckTask;
        private readonly Task PeriodicSubscCheckTask;
        private readonly Func<JObject, Task<JObject>> _d2CInvoke;
        private readonly ILocalResourceAccessor _accessor;
        /// <summary>
        /// Resolved from a loaded assembly during PRINTER_SEARCH. While either type is null,
        /// ExecutemDNSCheck returns without scanning.
        /// </summary>
        private Type? searcherType;
        private Type? printerInfoType;

        private bool _isExistsLatestConnectHubVersion = false;
        private bool _isExistsLatestDllVersion = false;
        /// <summary>
        /// Set by ConnectionCheck when a printer is connected but its Sync request never reported
        /// success.
        /// </summary>
        private bool _isFailedUDPConnection = false;
        private bool _isCheckWhatsNew = false;
        public bool OnlineMode { get; private set; } = true;
        private Version _connectHubVersion = new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0");

        /// <summary>
        /// Constructor
        /// </summary>
        public EventScheduler(IEventSchedulerInitializer initializer)
        {
            this._initializer = initializer;
            this.PeriodicPrinterCheckTask = new Task(async () => await PeriodicPrinterCheck());
            this.PeriodicConnectHubVersionCheckTask = new Task(async () => await PeriodicConnectHubVersionCheck());
            this.PeriodicDllVersionCheckTask = new Task(async () => await PeriodicDllVersionCheck());
            this.PeriodicNicknameCheckTask = new Task(async () => await PeriodicNicknameCheck());
            this.PeriodicSubscCheckTask = new Task(async () => await PeriodicSubscCheck());
            this._d2CInvoke = initializer.GetD2CInvokeFunction();
            this._accessor = initializer.GetSQLiteAccessorInstance();
        }

        /// <summary>
        /// Each setting is one row of this table, keyed by the Type column, with its text in Value
        /// and the local time of the last write in ChangeDateTime.
        /// </summary>
        private const string TABLE_HUB_SETTING = "HubSettingsTable";
        private const string COLUMN_TYPE = "Type";
        private const string COLUMN_VALUE = "Value";
        private const string COLUMN_CHANGE_DATETIME = "ChangeDateTime";
        private const string TYPE_AUTO_FOUND_DEVICE_LIST = "AutoFoundDeviceList";
        private const string TYPE_CHECK_WHATSNEW = "ShowWhatsNew";
        private const string TYPE_PINNED_PRINTERS = "PinnedPrinters";

        private SplashProcessStage _splashStage = SplashProcessStage.INITIALIZE;
        public SplashProcessStage SplashStage
        {
            get
            {
                return this._splashStage;
            }
            private set
            {
                if (value != this._splashStage)
                {
                    this._splashStage = value;
                    // Notifies only on a real change, so re-entering the current stage raises
                    // nothing.
                    RaisePropertyChanged(nameof(SplashStage));
                }
            }
        }

        /// <summary>
        /// Set by PrinterList_CollectionHandler when a printer is added and cleared by
        /// PeriodicNicknameCheck, which makes the nickname refresh run within a minute instead of
        /// waiting for the hourly refresh.
        /// </summary>
        private bool bAddedPrinterModel = false;
        private const int SYNC_TIMEOUT_SEC = 300;
        /// <summary>
        /// Countdown in seconds for ConnectionCheck. It is reset to 300 whenever a tracked Sync
        /// starts and lowered by one on each poll of about one second, so the wait is measured from
        /// the most recent sync start.
        /// </summary>
        private int syncTimeout = SYNC_TIMEOUT_SEC;
        /// <summary>
        /// Cleared when the first tracked printer starts syncing and never set back, so
        /// ConnectionCheck is launched at most once per instance.
        /// </summary>
        private bool firstPrinterAdded = true;

        /// <summary>
        /// Machine ids whose Sync request was sent and has not yet reported success, shared by the
        /// Sync reply handler, ConnectionCheck and its final report.
        /// </summary>
        private ConcurrentDictionary<string, PrinterModel> synchronizingPrinters = new ConcurrentDictionary<string, PrinterModel>();
        /// <summary>
        /// Returns true once FINISH is reached, and false when a step fails or sign-in is missing.
        /// The caller calls it again to resume from the failed step. Example: if SyncDefaultDll
        /// fails, the stage becomes FAILED_SYNC_DEFAULT_DLL and false is returned; the next call
        /// logs the error, sets SYNC_DEFAULT_DLL and retries only that step.
        /// </summary>
        public async Task<bool> SplashProcess(bool online)
        {
            // Set first because IsSignIn, GetSendGridAPIKey, SyncDefaultDll and the version checks
            // all read this flag.
            this.OnlineMode = online;
            // After a completed start-up, a later call only refreshes the subscription plan; the
            // periodic tasks are not started again.
            if (this.SplashStage == SplashProcessStage.FINISH)
            {
                this._initializer.GetAccountManagerInterface().SubscriptionPlan = await GetSubscriptionByD2C();
                Log.logger.Info($"Plan : {this._initializer.GetAccountManagerInterface().SubscriptionPlan}");
                return true;
            }
            while (true)
            {
                switch (this.SplashStage)
                {
                    // Initial
                    case SplashProcessStage.INITIALIZE:
                        this.SplashStage = SplashProcessStage.LOAD_HUB_SETTINGS;
                        Log.logger.Info("Start to initialize.");
                        break;
                    case SplashProcessStage.LOAD_HUB_SETTINGS:
                        await LoadHubSettings();
                        this.SplashStage = SplashProcessStage.ACCOUNT_CHECK;
                        Log.logger.Info("Load hub settings - Completed");
                        break;
                    case SplashProcessStage.ACCOUNT_CHECK:
                        // Offline mode counts as signed in, so this branch only stops the sequence
                        // when online and the account context reports no sign-in.
                        if (!await IsSignIn())
                        {
                            this.SplashStage = SplashProcessStage.NO_SIGNIN;
                            return false;
                        }
                        await ConnectHubInfo.PutConnectHubSigninInfo(new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0"), this._d2CInvoke);
                        // The certificate check exists only on Windows; other platforms go
                        // straight to fetching the mail API key.
                        if (OperatingSystem.IsWindows())
                        {
                            this.SplashStage = SplashProcessStage.CHECK_CERTIFICATE;
                        }
                        else
                        {
                            this.SplashStage = SplashProcessStage.GET_SEND_GRID_API_KEY;
                        }
                        Log.logger.Info("Account check - Completed");
                        break;
                    // 証明書チェック処理（Windowsのみ）
                    case SplashProcessStage.CHECK_CERTIFICATE:
                        // The Windows test is repeated so that on other platforms this stage
                        // passes straight through if it is ever reached.
                        if (OperatingSystem.IsWindows() && !CheckCertificate())
                        {
                            this.SplashStage = SplashProcessStage.NO_CERTIFICATE;
                            return false;
                        }
                        this.SplashStage = SplashProcessStage.GET_SEND_GRID_API_KEY;
                        Log.logger.Info("Check certificate - Completed");
                        break;

                    // Send Grid APIキー取得
                    case SplashProcessStage.GET_SEND_GRID_API_KEY:
                        // Any failure to fetch the key is silent, and the sequence moves on.
                        await GetSendGridAPIKey();
                        this.SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        Log.logger.Info("Get SendGrid API key - Completed.");
                        break;

                    case SplashProcessStage.SYNC_DEFAULT_DLL:
                        if (!await SyncDefaultDll())
                        {
                            this.SplashStage = SplashProcessStage.FAILED_SYNC_DEFAULT_DLL;
                            return false;
                        }
                        this.SplashStage = SplashProcessStage.CHECK_SUBSCRIPTION;
                        Log.logger.Info("Syncronize default dlls - Completed.");
                        break;

                    case SplashProcessStage.CHECK_SUBSCRIPTION:
                        // The plan is written to the account manager before the printer commander
                        // starts.
                        this._initializer.GetAccountManagerInterface().SubscriptionPlan = await GetSubscriptionByD2C();
                        this.SplashStage = SplashProcessStage.INIT_PRINTER_COMMANDER;
                        Log.logger.Info("Check subscription - Completed");
                        Log.logger.Info($"Plan : {this._initializer.GetAccountManagerInterface().SubscriptionPlan}");
                        break;

                    case SplashProcessStage.INIT_PRINTER_COMMANDER:
                        // A false result from the commander parks the machine at
                        // FAILED_INIT_PRINTER_COMMANDER; the next call runs this step again.
                        if (!await InitializePrinterCommander())
                        {
                            this.SplashStage = SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER;
                            return false;
                        }
                        this.SplashStage = SplashProcessStage.PRINTER_SEARCH;
                        Log.logger.Info("Initialize PrinterCommander - Completed.");
                        break;

                    case SplashProcessStage.PRINTER_SEARCH:
                        // PrinterSearch
                        var assembly = this._initializer.GetDllManagerInstance().GetDllAssembly("EVLEBEXPrinterSearch.dll");
                        // Types are resolved only while still null, so types found on an earlier
                        // pass are kept.
                        if (this.searcherType == null)
                        {
                            this.searcherType = assembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");
                        }
                        if (this.printerInfoType == null)
                        {
                            this.printerInfoType = assembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo");
                        }
                        this.SplashStage = SplashProcessStage.FINISH;
                        Log.logger.Info("Printer search  - Completed.");
                        break;

                    case SplashProcessStage.FINISH:
                        Log.logger.Info("Start to execute periodic processes.");
                        StartPeriodicProcess();
                        Log.logger.Info("Finish initializing.");
                        return true;
                    // Failure stages are seen here only when SplashProcess is called again after
                    // returning false; each one steps back to the stage that failed and continues
                    // the loop.
                    case SplashProcessStage.NO_SIGNIN:
                        this.SplashStage = SplashProcessStage.ACCOUNT_CHECK;
                        break;
                    case SplashProcessStage.NO_CERTIFICATE:
                        this.SplashStage = SplashProcessStage.CHECK_CERTIFICATE;
                        break;
                    case SplashProcessStage.FAILED_SYNC_DEFAULT_DLL:
                        this.SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        Log.logger.Error("Failed to syncronize default DLL.");
                        break;
                    case SplashProcessStage.FAILED_INIT_PRINTER_COMMANDER:
                        this.SplashStage = SplashProcessStage.INIT_PRINTER_COMMANDER;
                        Log.logger.Error("Failed to printer commander init.");
                        break;
                    case SplashProcessStage.DEFAULT_DLL_TYPE_ERROR:
                        this.SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                        Log.logger.Error("Default DLL type error.");
                        break;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Public and idempotent: a second call finds every task already past Created and starts
        /// nothing.
        /// </summary>
        public void StartPeriodicProcess()
        {
            if (this.PeriodicPrinterCheckTask.Status == TaskStatus.Created)
            {
                this.PeriodicPrinterCheckTask.Start();
            }
            if (this.PeriodicConnectHubVersionCheckTask.Status == TaskStatus.Created)
            {
                this.PeriodicConnectHubVersionCheckTask.Start();
            }
            if (this.PeriodicDllVersionCheckTask.Status == TaskStatus.Created)
            {
                this.PeriodicDllVersionCheckTask.Start();
            }
            if (this.PeriodicNicknameCheckTask.Status == TaskStatus.Created)
            {
                this.PeriodicNicknameCheckTask.Start();
            }
            if (this.PeriodicSubscCheckTask.Status == TaskStatus.Created)
            {
                this.PeriodicSubscCheckTask.Start();
            }
        }

        /// <summary>
        /// Checks once at start, then wakes hourly and checks again once more than 23 hours have
        /// passed since the last check. Because the delays add up to slightly more than whole
        /// hours, this usually happens on the 23rd or 24th wake-up, so the check runs about once a
        /// day.
        /// </summary>
        private async Task PeriodicConnectHubVersionCheck()
        {
            await CheckHubLatest();
            var prev = DateTimeOffset.Now;
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(60));
                if ((DateTimeOffset.Now.Subtract(prev).TotalHours) > 23)
                {
                    await CheckHubLatest();
                    prev = DateTimeOffset.Now;
                }
            }
        }

        /// <summary>
        /// Unlike the hub check, there is no check at start; the first one comes after about a day.
        /// The flag is the inverse of CheckDllLatest, so true means an update exists.
        /// </summary>
        private async Task PeriodicDllVersionCheck()
        {
            var prev = DateTimeOffset.Now;
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(60));
                if ((DateTimeOffset.Now.Subtract(prev).TotalHours) > 23)
                {
                    bool latest = await CheckDllLatest();
                    this.IsExistsLatestDllVersion = !latest;
                    prev = DateTimeOffset.Now;
                }
            }
        }

        /// <summary>
        /// Returns true when offline, meaning nothing to update. When online, both the default and
        /// the series update checks are always awaited, and true comes back only if neither reports
        /// an update.
        /// </summary>
        private async Task<bool> CheckDllLatest()
        {
            if (this.OnlineMode)
            {
                bool isDefaultLatest = !await this._initializer.GetDllManagerInstance().CheckDefaultDllUpdate();
                bool isSeriesLatest = !await this._initializer.GetDllManagerInstance().CheckSeriesDllUpdate();
                return isDefaultLatest && isSeriesLatest;
            }
            return true;
        }

        /// <summary>
        /// Polls every minute and refreshes nicknames after an hour or as soon as a printer has
        /// been added.
        /// </summary>
        private async Task PeriodicNicknameCheck()
        {
            var prev = DateTimeOffset.Now;
            while (true)
            {
                await Task.Delay(TimeSpan.FromMinutes(1));
                if ((DateTimeOffset.Now.Subtract(prev) >= TimeSpan.FromHours(1)) || (this.bAddedPrinterModel == true))
                {
                    var machineList = this._initializer.GetPrinterCommanderInstance().PrinterList.Keys.ToList();
                    // Cleared before the update, so a printer added while the update runs raises
                    // the flag again and triggers another refresh on the next poll.
                    this.bAddedPrinterModel = false;
                    await UpdatePrinterNickname(machineList);
                    prev = DateTimeOffset.Now;
                }
            }
        }

        private async Task UpdatePrinterNickname(List<string> machineList)
        {
            // Returned ids that are not in PrinterList are skipped, and an empty or missing
            // nickname is stored as null rather than an empty string.
            var nicknameList = await MachineInfo.GetNickname(machineList, this._d2CInvoke);
            foreach (var nicknameData in nicknameList)
            {
                if (this._initializer.GetPrinterCommanderInstance().PrinterList.ContainsKey(nicknameData.Machineid))
                {
                    if (string.IsNullOrEmpty(nicknameData.Nickname))
                    {
                        this._initializer.GetPrinterCommanderInstance().PrinterList[nicknameData.Machineid].Nickname = null;
                    }
                    else
                    {
                        this._initializer.GetPrinterCommanderInstance().PrinterList[nicknameData.Machineid].Nickname = nicknameData.Nickname;
                    }
                }
            }
        }

        /// <summary>
        /// A failed scan is swallowed so the loop keeps going; the next scan begins 60 seconds
        /// after the previous one ends, not on a fixed schedule.
        /// </summary>
        private async Task PeriodicPrinterCheck()
        {
            while (true)
            {
                try
                {
                    await ExecutemDNSCheck();
                }
                catch { }

                // 60秒ごとに状態チェック
                await Task.Delay(60000);
            }
        }

        /// <summary>
        /// プリンターの存在チェック処理
        /// </summary>
        /// <returns></returns>
        private async Task ExecutemDNSCheck()
        {
            if (this.searcherType == null || this.printerInfoType == null)
            {
                return;
            }
            // Calls the static SearchPrinter method with no arguments through reflection. Any
            // result other than a Task of List<object> throws InvalidCastException, which ends
            // this scan.
            var list = await (this.searcherType.InvokeMember("SearchPrinter", BindingFlags.InvokeMethod, null, null, null) as Task<List<object>> ?? throw new InvalidCastException()) as IEnumerable<object>;
            if (list is null)
            {
                throw new InvalidCastException();
            }
            foreach (var data in list)
            {
                // One item of an unexpected type aborts the rest of the scan, including the
                // remaining items.
                if (data.GetType() != this.printerInfoType) { throw new InvalidCastException(); }
                var machineId = this.printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, data, null) as string ?? throw new InvalidCastException();
                // Items with an empty machine id are ignored; a null id throws instead.
                if (!string.IsNullOrEmpty(machineId))
                {
                    // Version and DllName must be strings and Address must be an IPAddress,
                    // otherwise the scan stops with InvalidCastException.
                    var printerVersion = this.printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, data, null) is string ? printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, data, null) as string : throw new InvalidCastException();
                    var ipAddr = this.printerInfoType.InvokeMember("Address", BindingFlags.GetProperty, null, data, null) as IPAddress ?? throw new InvalidCastException();
                    var dllName = this.printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null, data, null) is string ? printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null, data, null) as string : throw new InvalidCastException();
                    var commander = this._initializer.GetPrinterCommanderInstance();
                    // Runs the conflict sweep for a machine id that is not registered yet, or for
                    // a registered printer whose SetPort call returns true; otherwise nothing else
                    // changes.
                    if (!commander.PrinterList.TryGetValue(machineId, out var printerModel) || printerModel.SetPort(ipAddr))
                    {
                        foreach (var item in commander.PrinterList)
                        {
                            if (Object.Equals(item.Value.GetPort(), ipAddr) && !(Object.Equals(item.Key, machineId)))
                            {
                                // Four zero bytes give the address 0.0.0.0.
                                item.Value.SetPort(new IPAddress(new byte[4]));
                                // Printers whose status is NONE keep it; every other status
                                // becomes CLOSE.
                                if (item.Value.ConnectionStatus != PrinterConnectStatusEnum.NONE)
                                {
                                    item.Value.ConnectionStatus = PrinterConnectStatusEnum.CLOSE;
                                }
                            }
                        }
                        //他のプリンターのポートに違うMacidで同一IPがあった場合ポートを初期化して
                        //未通信状態にする
                    }
                }
            }
        }

        /// <summary>
        /// ConnectHub-D2Cからサブスクリプションを取得する
        /// </summary>
        /// <returns></returns>
        private async Task<JObject> GetSubscriptionByD2C()
        {
            // Returns an empty JObject when there is no reply, no content key, or content that
            // deserializes to null, so callers get a non-null object.
            var result = await ConnectHubInfo.GetSubscription(this._initializer.GetD2CInvokeFunction());
            if (result is not null && result.ContainsKey("content"))
            {
                // The content value is JSON text inside the reply and is parsed a second time into
                // an object.
                return JsonConvert.DeserializeObject<JObject>(JsonParser.ToObject<string>(result["content"]) ?? string.Empty) ?? new JObject();
            }
            return new JObject();
        }

        /// <summary>
        /// サブスクリプト契約チェック
        /// </summary>
        private async Task PeriodicSubscCheck()
        {
            // The first check runs as soon as the task starts, then once every 24 hours after each
            // check ends; exceptions are swallowed so the loop continues.
            while (true)
            {
                // サブスクリプトチェック
                try
                {
                    await ExecuteSubscCheck();
                }
                catch { }

                // 1日に1回のサブスクリプトチェック
                await Task.Delay(24 * 60 * 60 * 1000);
            }
        }

        private async Task ExecuteSubscCheck()
        {

            int result = 0;
            var subscInfo = await GetSubscriptionByD2C();
            if (subscInfo is null)
            {
                return;
            }
            // Each loaded module that has a public NotifySubscription method gets the plan object.
            // If an invocation throws, the remaining modules and the plan update below are skipped
            // for this round.
            foreach (var dllInstance in this._initializer.GetDllManagerInstance().moduleList)
            {
                if (dllInstance is not null)
                {
                    var methodInfo = dllInstance?.GetType().GetMethod("NotifySubscription");
                    if (methodInfo != null)
                    {
                        methodInfo.Invoke(dllInstance, new object[] { subscInfo });
                        result++;
                    }
                }
            }
            this._initializer.GetAccountManagerInterface().SubscriptionPlan = subscInfo;
            Log.logger.Info($"Change subscription. Plan : {subscInfo}");
        }

        /// <summary>
        /// In-memory copies of the stored settings. They stay empty until LoadHubSettings reads
        /// them, and the empty values are what get written when their rows are missing.
        /// </summary>
        private string _autoFoundDevices = string.Empty;
        private string _pinnedPrinters = string.Empty;

        /// <summary>
        /// ConnectHubの設定をDBからロードする
        /// </summary>
        /// <returns></returns>
        private async Task LoadHubSettings()
        {
            // データベースが無かったら作成する
            var keyList = new ResourceList();
            var createList = new ResourceList();
            // Type is the key column, and Value and ChangeDateTime are the other columns;
            // Initialize gets the table name, the key columns and the other columns, with their
            // types and default data.
            keyList.Data.Add(new ResourceList.Resource() { Title = COLUMN_TYPE, DataType = "TEXT", Data = string.Empty });
            createList.Data.Add(new ResourceList.Resource() { Title = COLUMN_VALUE, DataType = "TEXT", Data = string.Empty });
            createList.Data.Add(new ResourceList.Resource() { Title = COLUMN_CHANGE_DATETIME, DataType = "TEXT", Data = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") });
            await this._accessor.Initialize(TABLE_HUB_SETTING, keyList, createList);

            // An empty search list is passed, and each returned row is matched by its Type column.
            var searchList = new ResourceList();
            var dataList = await this._accessor.ReadData(TABLE_HUB_SETTING, searchList);
            // Starts with all three setting names; each one found in the table is removed, so
            // whatever remains afterwards has no row yet and is created below.
            var typeList = new List<string>() { TYPE_AUTO_FOUND_DEVICE_LIST, TYPE_CHECK_WHATSNEW, TYPE_PINNED_PRINTERS };
            foreach (var hubInfo in dataList)
            {
                var type = hubInfo.Data.Find(x => x.Title == COLUMN_TYPE)?.Data?.ToString() ?? string.Empty;
                var value = hubInfo.Data.Find(x => x.Title == COLUMN_VALUE)?.Data?.ToString() ?? string.Empty;
                // Rows with unknown types are ignored; if a type appears twice, the later row's
                // value wins.
                switch (type)
                {
                    case TYPE_AUTO_FOUND_DEVICE_LIST:
                        this._autoFoundDevices = value;
                        typeList.Remove(TYPE_AUTO_FOUND_DEVICE_LIST);
                        break;
                    case TYPE_CHECK_WHATSNEW:
                        // The stored text must parse as a Boolean (True or False in any case);
                        // empty or other text throws FormatException, which ends LoadHubSettings
                        // and the startup call.
                        this._isCheckWhatsNew = Convert.ToBoolean(value);
                        typeList.Remove(TYPE_CHECK_WHATSNEW);
                        break;
                    case TYPE_PINNED_PRINTERS:
                        this._pinnedPrinters = value;
                        typeList.Remove(TYPE_PINNED_PRINTERS);
                        break;
                }
            }
            // Missing rows are created from the current field values: empty text for the two lists
            // and False for the news flag.
            foreach (var type in typeList)
            {
                switch (type)
                {
                    case TYPE_AUTO_FOUND_DEVICE_LIST:
                        await CreateHubSettings(TYPE_AUTO_FOUND_DEVICE_LIST, this._autoFoundDevices.ToString());
                        break;
                    case TYPE_CHECK_WHATSNEW:
                        await CreateHubSettings(TYPE_CHECK_WHATSNEW, this._isCheckWhatsNew.ToString());
                        break;
                    case TYPE_PINNED_PRINTERS:
                        await CreateHubSettings(TYPE_PINNED_PRINTERS, this._pinnedPrinters);
                        break;
                }
            }

        }

        /// <summary>
        /// ConnectHubの設定を保存する
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public async Task UpdateHubSettings(string type, string value)
        {
            // 変更したい値
            var valueList = new ResourceList();
            // The Type is the only key, so every row with that Type gets the new Value and a fresh
            // local timestamp with its UTC offset.
            valueList.Data.Add(new ResourceList.Resource() { Title = COLUMN_VALUE, DataType = "TEXT", Data = value });
            valueList.Data.Add(new ResourceList.Resource() { Title = COLUMN_CHANGE_DATETIME, DataType = "TEXT", Data = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") });

            // 変更したい値のキー情報
            var keyList = new ResourceList();
            keyList.Data.Add(new ResourceList.Resource() { Title = COLUMN_TYPE, DataType = "TEXT", Data = type });
            await this._accessor.UpdateData(TABLE_HUB_SETTING, keyList, valueList);
        }

        /// <summary>
        /// ConnectHubの設定を作成する
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private async Task CreateHubSettings(string type, string value)
        {
            // Inserts a complete row. LoadHubSettings calls this only for types it did not find,
            // so it does not add a second row for the same type.
            var list = new ResourceList();
            list.Data.Add(new ResourceList.Resource() { Title = COLUMN_TYPE, DataType = "TEXT", Data = type });
            list.Data.Add(new ResourceList.Resource() { Title = COLUMN_VALUE, DataType = "TEXT", Data = value });
            list.Data.Add(new ResourceList.Resource() { Title = COLUMN_CHANGE_DATETIME, DataType = "TEXT", Data = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") });
            await this._accessor.CreateData(TABLE_HUB_SETTING, list);
        }

        /// <summary>
        /// サインインしているかどうかを確認する
        /// </summary>
        /// <returns></returns>
        private async Task<bool> IsSignIn()
        {
            // オフラインの場合はサインイン済み扱いにする
            if (!this.OnlineMode)
            {
                // Offline mode skips the account query entirely.
                return true;
            }
            var context = await this._initializer.GetAccountManagerInterface().CompanyContext();
            return context.IsSignin;
        }

        /// <summary>
        /// 最新のConnectHubのバージョンかどうかを確認する
        /// </summary>
        /// <returns></returns>
        private async Task CheckHubLatest()
        {
            if (this.OnlineMode)
            {
                // The flag becomes true when the checker reports a newer hub version; offline
                // leaves the flag unchanged.
                this.IsExistsLatestConnectHubVersion = await ConnectHubVersionChecker.CheckHubUpdate(this._d2CInvoke, this._connectHubVersion);
            }
        }

        private bool CheckCertificate()
        {
            string thumbprint = "df3c24f9bfd666761b268073fe06d1cc8d4f82a4";

            // Searches the local machine's trusted root store; OpenExistingOnly makes Open throw
            // if that store does not exist.
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
#pragma warning disable CS8600
            // Keeps only certificates valid at the current time, then narrows them by thumbprint;
            // a count of zero means the required certificate is missing or expired.
            var count = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true).Find(X509FindType.FindByThumbprint, thumbprint, true).Count;
#pragma warning restore CS8600
            if (count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Send GridのAPIキーを取得する
        /// </summary>
        private async Task GetSendGridAPIKey()
        {
            // Offline skips the request and leaves any earlier key unchanged.
            if (this.OnlineMode)
            {
                JObject message = new JObject()
                {
                    ["endpoint"] = "sendgrid/apikey",
                    ["method"] = "Get",
                    ["param"] = new JObject()
                };
                // The key is stored only when every nested check passes: result is true,
                // statuscode equals the enum name OK, and content parses to an object that has a
                // key property. Any other reply is ignored silently.
                var result = await this._d2CInvoke(message);
                if (result.ContainsKey("result"))
                {
                    if (JsonParser.ToObject<bool?>(result["result"]) == true)
                    {
                        if (result.ContainsKey("statuscode"))
                        {
                            var status = JsonParser.ToObject<string>(result["statuscode"]);
                            if (status == $"{System.Net.HttpStatusCode.OK}")
                            {
                                if (result.ContainsKey("content"))
                                {
                                    JObject job = JsonParser.DeserializeObject<JObject>(JsonParser.ToObject<string>(result["content"]) ?? "{}") ?? new JObject();
                                    if (job.ContainsKey("key"))
                                    {
                                        this._initializer.GetAccountManagerInterface().SetSendGridAPIKey(JsonParser.ToObject<string>(job["key"]) ?? string.Empty);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private async Task<bool> SyncDefaultDll()
        {
            // Offline counts as success without syncing, so SYNC_DEFAULT_DLL cannot fail offline.
            return (false == OnlineMode) || await this._initializer.GetDllManagerInstance().SyncDefaultDlls();
        }

        private async Task<bool> InitializePrinterCommander()
        {
            // Subscribed before Initialize so that printers added while the commander initializes
            // are hooked as well.
            this._initializer.GetPrinterCommanderInstance().PrinterList.CollectionChanged += PrinterList_CollectionHandler;

            return await this._initializer.GetPrinterCommanderInstance().Initialize();
        }

        private void PrinterList_CollectionHandler(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only additions are handled: the new entry is found by its index, its PropertyChanged
            // is hooked, and the nickname loop is flagged.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
            {
                var collection = (sender as ObservableDictionary<string, PrinterModel>);
                if (collection is not null)
                {
                    collection[collection.GetKeyFromIndex(e.NewStartingIndex) ?? ""].PropertyChanged += Model_PropertyChanged;
                    this.bAddedPrinterModel = true;
                }
            }
        }

        /// <summary>
        /// Unlike the other flags, the setter raises the notification even when the value does not
        /// change.
        /// </summary>
        public bool IsFailedUDPConnection
        {
            get
            {
                return this._isFailedUDPConnection;
            }
            set
            {
                this._isFailedUDPConnection = value;
                RaisePropertyChanged("IsFailedUDPConnection");
            }
        }

        private void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Reacts only when a printer's connection method becomes UDP or TCP; every other
            // property change and method is ignored.
            if (e.PropertyName == "ConnectionSettings")
            {
                var model = sender as PrinterModel;
                if (model is not null)
                {
                    if (model.ConnectionSettings == PrinterConnectSettingsEnum.METHOD_UDP || model.ConnectionSettings == PrinterConnectSettingsEnum.METHOD_TCP)
                    {
                        try
                        {
                            // Each machine id gets Initialize and Sync once; DeletePrinter removes
                            // the id so that a later change sends them again.
                            if (_initializedPrinterList.Contains(model.MachineID))
                            {
                                return;
                            }
                            _initializedPrinterList.Add(model.MachineID);
                            // Initialize is sent before Sync on the same model, with no completion
                            // handler.
                            var initializeObj = JsonParser.FromObject<JObject>(new RequestJsonModel { Key = RequestJsonModel.REQUEST_KEYS.HUB, Value = new JObject { ["type"] = "Initialize" } });
                            if (initializeObj is not null)
                            {
                                model.Request(initializeObj);
                            }
                            var syncObj = JsonParser.FromObject<JObject>(new RequestJsonModel { Key = RequestJsonModel.REQUEST_KEYS.HUB, Value = new JObject { ["type"] = "Sync" } });
                            if (syncObj is not null)
                            {
                                // Printers of these two types, in any casing, are synced without
                                // being tracked or timed.
                                if (!model.PrinterType.ToUpper().Equals("RDGPRINT") && !model.PrinterType.ToUpper().Equals("RDGBULK"))
                                {
                                    // A tracked sync restarts the shared five-minute countdown and
                                    // marks the printer pending until its handler reports success.
                                    this.syncTimeout = SYNC_TIMEOUT_SEC;
                                    this.synchronizingPrinters.TryAdd(model.MachineID, model);
                                    // Only a successful reply removes the printer; a failed reply
                                    // leaves it pending until the countdown ends or the printer
                                    // leaves PrinterList.
                                    Action<bool, JObject> syncHandler = (result, args) => {
                                        if (result)
                                        {
                                            this.synchronizingPrinters.TryRemove(model.MachineID, out _);
                                        }
                                    };
                                    model.Request(syncObj, syncHandler);
                                    // The first tracked sync starts ConnectionCheck in the
                                    // background; later ones join the same pending set and extend
                                    // its countdown.
                                    if (this.firstPrinterAdded)
                                    {
                                        this.firstPrinterAdded = false;
                                        Task.Run(async () => await ConnectionCheck());
                                    }
                                }
                                else
                                {
                                    model.Request(syncObj);
                                }
                            }

                        }
                        catch { }
                    }

                }
            }
        }

        /// <summary>
        /// プリンターリストからプリンターを削除する。
        /// </summary>
        /// <param name="deleteMachineid"></param>
        /// <returns></returns>
        public bool DeletePrinter(string deleteMachineid)
        {
            // ConcurrentBag cannot remove a single value, so the bag is rebuilt without the id.
            // The result is true even when the id was not present, and false only if the rebuild
            // throws.
            try
            {
                if (_initializedPrinterList.Contains(deleteMachineid))
                {
                    ConcurrentBag<string> initializedPrinterList = new ConcurrentBag<string>();
                    foreach (var value in this._initializedPrinterList)
                    {
                        if (value != deleteMachineid)
                        {
                            initializedPrinterList.Add(value);
                        }
                    }
                    this._initializedPrinterList.Clear();
                    foreach (var value in initializedPrinterList)
                    {
                        _initializedPrinterList.Add(value);
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Machine ids that have already been sent Initialize and Sync; it may be read and changed
        /// from event handlers and from DeletePrinter.
        /// </summary>
        private ConcurrentBag<string> _initializedPrinterList = new ConcurrentBag<string>();

        /// <summary>
        /// 登録するプリンターのConenct_Tの”UDPでの接続”のチェックボックスにチェックがある場合に、
        /// UDPでの接続が可能かをチェックします。
        /// </summary>
        private async Task ConnectionCheck()
        {
            // Polls once a second until no printer is pending or the countdown reaches zero, and
            // drops pending ids whose printers have left PrinterList. Example: one printer whose
            // Sync never succeeds exits after about 300 polls; if a second sync starts at poll
            // 200, the countdown resets and the wait stretches to about 500 seconds.
            while (!this.synchronizingPrinters.IsEmpty)
            {
                await Task.Delay(1000);
                if (--this.syncTimeout <= 0)
                {
                    break;
                }
                foreach (var item in this.synchronizingPrinters)
                {
                    if (!this._initializer.GetPrinterCommanderInstance().PrinterList.ContainsKey(item.Key))
                    {
                        this.synchronizingPrinters.TryRemove(item.Key, out _);
                    }
                }
            }
            // Sign-in info is sent again, after the wait, before the connection results are
            // checked.
            await ConnectHubInfo.PutConnectHubSigninInfo(this._connectHubVersion, this._d2CInvoke);
            var commander = this._initializer.GetPrinterCommanderInstance();
            if (commander.PrinterList.Count == 0)
            {
                return;
            }
            bool isTCPConnected = false;
            bool isUDPConnected = false;
            // Any status other than CLOSE counts as connected, and a printer no longer pending
            // counts as synced. Example: A is CLOSE and synced and B is open and still pending, so
            // TCP and UDP both report true and IsFailedUDPConnection becomes true because of B.
            foreach (var item in commander.PrinterList)
            {
                var isConnected = item.Value.ConnectionStatus != PrinterConnectStatusEnum.CLOSE;
                var isSyncFinished = !this.synchronizingPrinters.ContainsKey(item.Key);
                if (isConnected && !isSyncFinished && !this.IsFailedUDPConnection)
                {
                    this.IsFailedUDPConnection = true;
                }

                isTCPConnected |= isConnected;
                isUDPConnected |= isSyncFinished;
            }
            if (!isTCPConnected) { Log.logger.Info("TCP connection is not working."); }
            if (!isUDPConnected) { Log.logger.Info("UDP connection is not working."); }
            // The two flags are uploaded even when one or both are false; an empty PrinterList
            // returns above without uploading.
            await ConnectHubInfo.UploadRegisterInfo(isTCPConnected, isUDPConnected, this._d2CInvoke);
        }

        /// <summary>
        /// 最新ConnectHubバージョン存在フラグ
        /// </summary>
        public bool IsExistsLatestConnectHubVersion
        {
            get
            {
                return _isExistsLatestConnectHubVersion;
            }
            // Notifies only on a real change; CheckHubLatest sets it.
            set
            {
                if (this._isExistsLatestConnectHubVersion != value)
                {
                    _isExistsLatestConnectHubVersion = value;
                    RaisePropertyChanged(nameof(IsExistsLatestConnectHubVersion));
                }
            }
        }

        /// <summary>
        /// 最新Dllバージョン存在フラグ
        /// </summary>
        public bool IsExistsLatestDllVersion
        {
            get
            {
                return _isExistsLatestDllVersion;
            }
            // Notifies only on a real change; PeriodicDllVersionCheck sets it to the inverse of
            // CheckDllLatest.
            set
            {
                if (this._isExistsLatestDllVersion != value)
                {
                    _isExistsLatestDllVersion = value;
                    RaisePropertyChanged(nameof(IsExistsLatestDllVersion));
                }
            }
        }

        /// <summary>
        /// 自動検出機能で表示するデバイス一覧
        /// </summary>
        public string AutoFoundDevices
        {
            get
            {
                return _autoFoundDevices;
            }
            // Equal values return early; otherwise the field is updated, the row is saved without
            // awaiting, and the change is announced.
            set
            {
                if (value == this._autoFoundDevices)
                {
                    return;
                }
                this._autoFoundDevices = value;
                this.UpdateHubSettings(TYPE_AUTO_FOUND_DEVICE_LIST, value?.ToString() ?? string.Empty);
                this.RaisePropertyChanged(nameof(this.AutoFoundDevices));
            }
        }

        /// <summary>
        /// ホームタブにNewsを表示するかのフラグ
        /// </summary>
        public bool IsCheckWhatsNew
        {
            get
            {
                return this._isCheckWhatsNew;
            }
            // The new value is saved as True or False without awaiting the write, and no change
            // notification is raised.
            set
            {
                if (value == this._isCheckWhatsNew)
                {
                    return;
                }
                this._isCheckWhatsNew = value;
                this.UpdateHubSettings(TYPE_CHECK_WHATSNEW, value.ToString());
            }
        }

        /// <summary>
        /// ピン留めされたプリンターのあるHomeタブを表示するフラグ
        /// </summary>
        public string PinnedPrinters
        {
            get
            {
                return this._pinnedPrinters;
            }
            // The text is saved without awaiting the write and without raising a change
            // notification.
            set
            {
                if (value == this._pinnedPrinters)
                {
                    return;
                }
                this._pinnedPrinters = value;
                this.UpdateHubSettings(TYPE_PINNED_PRINTERS, value.ToString());
            }
        }

        /// <summary>
        /// ConnectHubのバージョン
        /// </summary>
        public Version ConnectHubVersion
        {
            get
            {
                return _connectHubVersion;
            }
            // Version's inequality compares by value, so the field is replaced only when the
            // number differs.
            private set
            {
                if (_connectHubVersion != value)
                {
                    _connectHubVersion = value;
                }
            }
        }
    }
}
