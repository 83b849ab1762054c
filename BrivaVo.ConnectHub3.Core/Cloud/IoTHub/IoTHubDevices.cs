/*
 * Registers this PC as an IoT Hub device and keeps its twin's reported properties and direct
 * method handlers in step with the signed-in company and the printers the initializer reports.
 * InitializeIoTHub picks a device id, builds the handler list and starts a background sequence:
 * registry registration, event subscriptions, a first twin update, direct method registration,
 * then a minute-by-minute loop. The sign-in and printer-list handlers only set
 * IsNeedUpdateDeviceTwin and update Machines; PeriodicUpdate reads the flag and pushes the twin.
 * GetDeviceClient lazily creates one shared DeviceClient under a semaphore, and FinalizeIoTHub
 * disposes it along with the registry manager and the cached state.
 */
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Common.Exceptions;
using Microsoft.Azure.Devices.Shared;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions;
using BrivaVo.ConnectHub3.Core.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub
{
    /// <summary>
    /// IoT Hubで管理する施策を行う為のクラスです。
    /// </summary>
    public class IoTHubDevices
    {
        /// <summary>
        /// The registry manager is built from this string. GetDeviceClient also reads the hub host
        /// from it, taking the text between HostName= and the first semicolon.
        /// </summary>
        private static readonly string _IoTHubRegistryConnString = "HostName=iot-hub.example;SharedAccessKeyName=registryReadWrite;SharedAccessKey=<SharedAccessKey>";

        /// <summary>
        /// Reported in the twin as version and logged by the constructor.
        /// </summary>
        private const int IoTHubVersion = 3;

        /// <summary>
        /// IoTHubとの連携に用いる RegistoryManager のインスタンス
        /// </summary>
        private RegistryManager _registryManager;

        /// <summary>
        /// アカウント管理用
        /// </summary>
        private IAccountManager _accountManager;

        /// <summary>
        /// 連携に用いる外部オブジェクトフュクション
        /// </summary>
        private IIoTHubDevicesInitializer _initializer;

        /// <summary>
        /// HTTPリクエスト用クラス
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// プリンター監視のタスク
        /// </summary>
        private Task PeriodicUpdateTask;

        /// <summary>
        /// 親アカウント変更時にDeviceTwinを更新する必要があるか
        /// </summary>
        private bool IsNeedUpdateDeviceTwin;

        /// <summary>
        /// IoTHubに接続するためのデバイスクライアント
        /// </summary>
        private DeviceClient deviceClient;
        // The start, the sign-in handler and the plug-ins' controls ask for the client at once:
        // one of them creates it, the others wait for it.
        private readonly SemaphoreSlim _deviceClientLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// IotHub登録に用いる機能群
        /// </summary>
        private List<IIoTHubDevicesFunction> _functions = new List<IIoTHubDevicesFunction>();

        /// <summary>
        /// クライアントPCのデバイスID
        /// </summary>
        private string PCDeviceID = string.Empty;

        /// <summary>
        /// クライアントPCの名称
        /// </summary>
        private string PCName = string.Empty;

        /// <summary>
        /// ログオンしているユーザー名
        /// </summary>
        private string UserName = string.Empty;

        /// <summary>
        /// DeviceTwinのReportedPropertiesに登録する接続可能なプリンターの情報
        /// </summary>
        private ConcurrentDictionary<string, PrinterModel> Machines = new ConcurrentDictionary<string, PrinterModel>();

        /// <summary>
        /// IoT Hubデバイス登録の結果
        /// </summary>
        public enum RegisterDeviceResult
        {
            /// <summary>
            /// InitializeIoTHub stops only on Failed; AlreadyExist is handled like Succeeded, so an
            /// id already present in the registry is reused.
            /// </summary>
            Failed = 0,
            Succeeded = 1,
            AlreadyExist = 2
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="accountManager"></param>
        /// <param name="initializer"></param>
        /// <param name="httpClientFactory"></param>
        public IoTHubDevices(IAccountManager accountManager, IIoTHubDevicesInitializer initializer, IHttpClientFactory httpClientFactory)
        {
            _accountManager = accountManager;
            _initializer = initializer;
            _httpClientFactory = httpClientFactory;

            // Created but not started. InitializeIoTHub starts it only while its status is still
            // Created, so a second initialization does not call Start twice, which would throw.
            PeriodicUpdateTask = new Task(async () => await PeriodicUpdate());
            Log.logger.Info($"IoTHub Version : {IoTHubVersion}.");
        }

        /// <summary>
        /// IoTHubの各設定
        /// </summary>
        public void InitializeIoTHub()
        {
            _registryManager = RegistryManager.CreateFromConnectionString(_IoTHubRegistryConnString);
            // The device id is the physical address text of the first interface that is up, is
            // neither unknown nor loopback, and has a non-empty address. With no such interface it
            // stays empty.
            foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.OperationalStatus == OperationalStatus.Up
                    && item.NetworkInterfaceType != NetworkInterfaceType.Unknown
                    && item.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && !string.IsNullOrEmpty(item.GetPhysicalAddress().ToString()))
                {
                    PCDeviceID = item.GetPhysicalAddress().ToString();
                    break;
                }
            }

            PCName = Environment.MachineName;
            UserName = Environment.UserName;

            // RegisterDirectMethod exposes each handler under its own class name. UploadLocalData
            // is given PCDeviceID, so this list has to be built after the interface scan above.
            _functions = new List<IIoTHubDevicesFunction>
            {
                new GetSettings(_initializer),
                new GetStatuses(_initializer),
                new PatchSettings(_initializer),
                new PostOperation(_initializer),
                new PostRemoteCommand(_initializer),
                new PutNickname(_initializer),
                new PutSubscription(_initializer),
                new SVModeProtect(_initializer),
                new UpdateConnectionSettings(_initializer),
                new UploadLocalData(_initializer, PCDeviceID),
                new UploadSpotParameter(_initializer)
            };

            // Runs in the background, so InitializeIoTHub returns at once. An exception anywhere
            // in the sequence is logged, and the remaining steps are skipped.
            Task.Run(async () =>
            {
                try
                {
                    //IotHub登録
                    if (await RegisterDeviceAsync() == RegisterDeviceResult.Failed)
                    {
                        // After a failed registration no handlers are subscribed and the periodic
                        // loop never starts.
                        return;
                    }

                    //SignInされたとき、ReportedPropertiesが内容を更新
                    _accountManager.AddSignInChangedNotification(SignInChangedNotificationHandler);
                    //Printerの増減があったとき、ReportedPropertiesが内容を更新
                    _initializer.SetPrinterListChangedNotificationHandler(PrinterListChangedNotificationHandler);

                    //ReportedPropertiesを初回更新(失敗したときは定期監視で再試行する)
                    if (!await UpdateDeviceTwinAsync())
                    {
                        // The flag makes PeriodicUpdate retry, but only once that loop has been
                        // started below.
                        IsNeedUpdateDeviceTwin = true;
                    }

                    //DirectMethod登録
                    if (!await RegisterDirectMethod())
                    {
                        // Without a device client no handlers are registered, and the periodic
                        // loop is not started either.
                        return;
                    }

                    //定期監視
                    if (PeriodicUpdateTask.Status == TaskStatus.Created)
                    {
                        PeriodicUpdateTask.Start();
                    }
                }
                catch (Exception ex)
                {
                    Log.logger.Error($"Failed to initialize IoT Hub : {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Iothub関連リソースの開放
        /// </summary>
        public async Task FinalizeIoTHub()
        {
            // Registry removal is skipped when there is no registry manager or no device id.
            if (_registryManager != null && !string.IsNullOrEmpty(PCDeviceID))
            {
                //IotHub登録解除(失敗しても以下の開放は行う)
                try
                {
                    await _registryManager.RemoveDeviceAsync(PCDeviceID);
                }
                catch (Exception ex)
                {
                    Log.logger.Warn($"Failed to remove the IoT Hub device : {ex.Message}");
                }
            }
            if (deviceClient != null)
            {
                await deviceClient.DisposeAsync();
                // Clearing the field lets GetDeviceClient build a fresh client after a later
                // InitializeIoTHub.
                deviceClient = null;
            }
            PCName = string.Empty;
            UserName = string.Empty;
            PCDeviceID = string.Empty;
            IsNeedUpdateDeviceTwin = false;
            Machines.Clear();
            _registryManager?.Dispose();
            _registryManager = null;
            _accountManager.RemoveSignInChangedNotification(SignInChangedNotificationHandler);
        }

        /// <summary>
        /// IoT Hubデバイスへの登録(非同期)
        /// </summary>
        private async Task<RegisterDeviceResult> RegisterDeviceAsync()
        {
            try
            {
                // Returns Failed before InitializeIoTHub has created the registry manager or after
                // FinalizeIoTHub has cleared it.
                if(_registryManager == null)
                {
                    return RegisterDeviceResult.Failed;
                }
                // GetDeviceClient later reads this device's primary key back from the registry.
                await _registryManager.AddDeviceAsync(new Device(PCDeviceID));
            }
            catch (DeviceAlreadyExistsException)            
            {
                //既に登録済み
                return RegisterDeviceResult.AlreadyExist;
            }
            catch (Exception)
            {
                return RegisterDeviceResult.Failed;
            }
            return RegisterDeviceResult.Succeeded;
        }

        /// <summary>
        /// IoT HubのReportedPropertiesを更新する(非同期)
        /// </summary>
        /// <returns></returns>
        private async Task<bool> UpdateDeviceTwinAsync()
        {
            try
            {
                //接続確認
                if(!await Network.IsConnectedNetwork(_httpClientFactory.CreateClient("CheckConnection")))
                {
                    // When the connectivity check fails, the method returns false without touching
                    // the device client, and the caller keeps the flag for a retry.
                    return false;
                }

                CompanyContext company = await _accountManager.CompanyContext();
                // A null company context throws here, and the catch turns that into false.
                string companyid = company.CompanyIdentifier;

                DeviceClient deviceClient = await GetDeviceClient();
                if(deviceClient == null)
                {
                    return false;
                }

                // Only the printer keys are reported, as a JSON array; an empty array takes the
                // place of a null parse result.
                var machineids = JsonParser.FromObject<Newtonsoft.Json.Linq.JArray>(Machines.Keys) ?? new Newtonsoft.Json.Linq.JArray();

                var reportedProperties = new TwinCollection();
                reportedProperties["machineid"] = machineids;
                reportedProperties["companyid"] = companyid;
                // companyid and id carry the same company identifier.
                reportedProperties["id"] = companyid;
                reportedProperties["pcname"] = PCName;
                reportedProperties["username"] = UserName;
                // Local time plus two hours, with its UTC offset. PeriodicUpdate forces a new
                // update once an hour has passed since the last success, so while updates succeed
                // this value is renewed before it passes.
                reportedProperties["expiration"] = DateTimeOffset.Now.AddHours(2).ToString("yyyy-MM-ddTHH:mm:sszzz");
                reportedProperties["version"] = IoTHubVersion;
                // Sent as a patch of the twin's reported properties. Any exception here, such as a
                // lost connection, makes the method return false.
                await deviceClient.UpdateReportedPropertiesAsync(reportedProperties);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// DeviceClientの取得
        /// </summary>
        private async Task<DeviceClient> GetDeviceClient()
        {
            // Only one caller at a time can create or read the client. The release in finally runs
            // on every path, including the early returns.
            await _deviceClientLock.WaitAsync();
            try
            {
                if (_registryManager == null)
                {
                    return null;
                }
                // Once created, the same client is handed to every later caller until
                // FinalizeIoTHub clears it.
                if(this.deviceClient != null)
                {
                    return this.deviceClient;
                }

                //Azure IoT Hub秘密キー取得
                var device = await _registryManager.GetDeviceAsync(PCDeviceID);
                // A missing device or key throws and ends in the catch below, which returns null.
                var primaryKey = device.Authentication.SymmetricKey.PrimaryKey;

                //Azure IoTHubのドメイン取得
                string scope = _IoTHubRegistryConnString.Replace("HostName=", "");
                // Example: for HostName=h;rest the host becomes h. Without a semicolon IndexOf
                // gives -1, Substring throws, and null is returned.
                int index = scope.IndexOf(';');
                string hubname = scope.Substring(0, index);

                //IoTHubに接続するためのデバイスクライアント
                this.deviceClient = DeviceClient.Create(hubname, new DeviceAuthenticationWithRegistrySymmetricKey(PCDeviceID, primaryKey), Microsoft.Azure.Devices.Client.TransportType.Mqtt);
                return this.deviceClient;
            }
            catch (Exception ex)
            {
                // The error text goes to the console, and callers get null.
                Console.WriteLine(ex.Message);
                return null;
            }
            finally
            {
                _deviceClientLock.Release();
            }
        }

        /// <summary>
        /// DeviceTwinの定時更新(常時実行)
        /// </summary>
        private async Task PeriodicUpdate()
        {
            // preTime marks the last successful twin update and moves only when an update
            // succeeds.
            DateTimeOffset preTime = DateTimeOffset.Now;

            while(true)
            {
                //不定期に配信される場合があるみたいなので、プロトタイプとしてとりあえず1時間で決め打ちで定期更新する
                if(1 <= (DateTimeOffset.Now - preTime).TotalHours)
                {
                    // Once 60 minutes have passed since the last success, an update is forced.
                    // Because the loop wakes every minute, the refresh falls between 60 and about
                    // 61 minutes after that success.
                    IsNeedUpdateDeviceTwin = true;
                }

                //ReportedPropertiesを更新
                if (IsNeedUpdateDeviceTwin)
                {
                    //更新中の変更は次の周期で反映する
                    IsNeedUpdateDeviceTwin = false;
                    // After a failure the flag is set again, so the update is retried on every
                    // following minute until one succeeds.
                    if (await UpdateDeviceTwinAsync())
                    {
                        preTime = DateTimeOffset.Now;
                    }
                    else
                    {
                        IsNeedUpdateDeviceTwin = true;
                    }
                }
                // Sixty seconds between checks, so a flag set by a handler is acted on within
                // about a minute.
                await Task.Delay(60 * 1000);
            }
        }

        /// <summary>
        /// IoTHubのダイレクトメソッド登録(非同期)
        /// </summary>
        /// <returns></returns>
        private async Task<bool> RegisterDirectMethod()
        {
            DeviceClient deviceClient = await GetDeviceClient();
            if(deviceClient == null)
            {
                return false;
            }

            //Methodの登録
            foreach(var func in _functions)
            {
                // Each function is registered under its class name; for example, the GetSettings
                // instance answers the GetSettings method.
                await deviceClient.SetMethodHandlerAsync(func.GetType().Name, func.Run,null);
            }
            //特殊なDirectMethod
            await deviceClient.SetMethodHandlerAsync("UploadSpotHistory", _functions.First(func => func.GetType().Name == "UploadSpotParameter").Run, null);
            // Both UploadSpotHistory and UploadSpotParameter are served by the UploadSpotParameter
            // instance, found in _functions by class name.
            await deviceClient.SetMethodHandlerAsync("UploadSpotParameter", _functions.First(func => func.GetType().Name == "UploadSpotParameter").Run, null);
            Log.logger.Info("DirectMethod registration is completed.");
            return true;
        }

        /// <summary>
        /// サインイン状態変更時の処理
        /// </summary>
        /// <param name="isSignIn">サインイン状態</param>
        private void SignInChangedNotificationHandler(bool isSignIn)
        {
            // The sign-in state itself is not used. Any change schedules a twin update, and that
            // update rereads the company context.
            IsNeedUpdateDeviceTwin = true;
        }

        /// <summary>
        /// プリンターリスト変更時の処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrinterListChangedNotificationHandler(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add, Remove and Reset are handled; other actions leave Machines and the flag
            // unchanged.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            if (item is ObservableKeyValuePair<string, PrinterModel> addedItem)
                            {
                                // TryAdd keeps the existing value when the key is already present,
                                // but the flag is still set.
                                Machines.TryAdd(addedItem.Key, addedItem.Value);
                                IsNeedUpdateDeviceTwin = true;
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems != null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            if (item is ObservableKeyValuePair<string, PrinterModel> removedItem)
                            {
                                Machines.TryRemove(removedItem.Key, out _);
                                IsNeedUpdateDeviceTwin = true;
                            }
                        }
                    }
                    // Set even when no removed items were supplied.
                    IsNeedUpdateDeviceTwin = true;
                    break;

                case NotifyCollectionChangedAction.Reset:
                    // Reset rebuilds Machines from the sender, but only when the sender is a
                    // dictionary of PrinterModel keyed by string; otherwise nothing changes.
                    if(sender is IDictionary<string, PrinterModel> machines)
                    {
                        Machines.Clear();
                        foreach (var key in machines.Keys)
                        {
                            Machines.TryAdd(key, machines[key]);
                        }
                        IsNeedUpdateDeviceTwin = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// ReportedProperties更新
        /// </summary>
        /// <param name="Properties"></param>
        public async Task<bool> UpdateReportedPropertiesAsync(Dictionary<string, object> Properties)
        {
            try
            {
                DeviceClient deviceClient = await GetDeviceClient();
                if (deviceClient == null) 
                {
                    return false;
                }
                // Each entry becomes a top-level reported property, applied to the twin as a
                // patch. Failures return false without logging.
                TwinCollection reportedProperties = new TwinCollection();
                foreach(var property in Properties)
                {
                    reportedProperties[property.Key] = property.Value;
                }
                await deviceClient.UpdateReportedPropertiesAsync(reportedProperties);
                Log.logger.Info($"Update ReportedProperties {reportedProperties}.");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 指定したdirectMethodの登録
        /// </summary>
        /// <param name="dmName">directMethodの名称</param>
        /// <param name="dmCallback">コールバックメソッド</param>
        /// <param name="inst">コールバックメソッドに渡す引数</param>
        /// <returns></returns>
        public async Task<bool> RegisterDirectMethod(string dmName, MethodCallback dmCallback, object inst)
        {
            DeviceClient deviceClient = await GetDeviceClient();
            // A null callback is refused here rather than passed on to the client.
            if (deviceClient == null || dmCallback == null)
            {
                return false;
            }
            // inst reaches the callback as its userContext; registering a name again replaces its
            // earlier handler.
            await deviceClient.SetMethodHandlerAsync(dmName, dmCallback, inst);
            Log.logger.Info("DirectMethod registration " + dmName + ".");
            return true;
        }
    }
}
