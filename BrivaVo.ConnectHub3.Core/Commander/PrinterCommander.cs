using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Commander
{
    /// <summary>
    /// Keeps the registered printers: creates each one's model from its plug-in DLL, stores the
    /// list beside the plug-in folder and restores it at the next start.
    /// </summary>
    public class PrinterCommander
    {
        private readonly IPrinterCommanderInitializer _initializer;
        private readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        public ObservableDictionary<string, PrinterModel> PrinterList { get; } = new ObservableDictionary<string, PrinterModel>();

        /// <summary>
        /// What is stored of each printer: enough to create its model again, and how the hub deals
        /// with it.
        /// </summary>
        private readonly Dictionary<string, RegisteredPrinter> _registered = new Dictionary<string, RegisteredPrinter>();

        public PrinterCommander(IPrinterCommanderInitializer initializer)
        {
            _initializer = initializer;
        }

        private string ListFilePath => Path.Combine(Path.GetDirectoryName(_initializer.DllFolderPath().TrimEnd('/', '\\')) ?? string.Empty, "printers.json");

        /// <summary>
        /// Restores the printers registered earlier. False when the stored list can't be read; a
        /// printer whose plug-in can't be loaded now is left out of the list but kept stored.
        /// </summary>
        public async Task<bool> Initialize()
        {
            List<RegisteredPrinter> stored;
            try
            {
                stored = File.Exists(ListFilePath)
                    ? JsonConvert.DeserializeObject<List<RegisteredPrinter>>(await File.ReadAllTextAsync(ListFilePath)) ?? new List<RegisteredPrinter>()
                    : new List<RegisteredPrinter>();
            }
            catch (Exception ex)
            {
                Log.logger.Error($"Failed to read the printer list: {ex.Message}");
                return false;
            }

            foreach (var printer in stored)
            {
                _registered[printer.Machineid] = printer;
                if (PrinterList.ContainsKey(printer.Machineid))
                {
                    continue;
                }
                var model = await CreatePrinterModel(printer.Machineid, printer.Version, Utilities.ParsePort(printer.Port), printer.DllName);
                if (model == null)
                {
                    Log.logger.Error($"Failed to restore printer {printer.Machineid} ({printer.DllName}).");
                    continue;
                }
                PrinterList[printer.Machineid] = model;
                // Set after it is listed, so that the scheduler sets it up as at registration.
                model.ConnectionSettings = printer.ConnectionSettings;
            }
            return true;
        }

        /// <summary>
        /// Brings the printer's plug-in up to date, creates its model, adds it to the list, stores
        /// it and uploads it. port is an IPAddress, or a USB symbol string.
        /// </summary>
        public async Task<bool> RegisterPrinter(string machineid, string version, object port, string dllname)
        {
            var model = await CreatePrinterModel(machineid, version, port, dllname);
            if (model == null)
            {
                return false;
            }
            PrinterList[machineid] = model;
            _registered[machineid] = new RegisteredPrinter { Machineid = machineid, Version = version, Port = port?.ToString() ?? string.Empty, DllName = dllname, ConnectionSettings = model.ConnectionSettings };
            await Save();
            if (!await MachineInfo.UploadMachineInfo(model, _initializer.GetD2CInvokeFunction()))
            {
                Log.logger.Info($"Failed to upload machine info of {machineid}.");
            }
            return true;
        }

        /// <summary>
        /// Removes the printer from the list and the store, and revokes it in the cloud.
        /// </summary>
        public async Task<bool> DeletePrinter(string machineid)
        {
            if (!PrinterList.Remove(machineid))
            {
                return false;
            }
            _registered.Remove(machineid);
            await Save();
            if (!await MachineInfo.RevokeCompanyID(machineid, _initializer.GetD2CInvokeFunction()))
            {
                Log.logger.Info($"Failed to revoke {machineid}.");
            }
            return true;
        }

        /// <summary>
        /// AutoReconnect on connects the printer (METHOD_TCP), off leaves it in charge without a
        /// connection; INCHARGE and OTHER are taken as they are. An unsupported printer is not
        /// changed.
        /// </summary>
        public Task<bool> RequestChangePrinterConnectSetting(PrinterModel model, PrinterConnectSettingsEnum setting, bool value)
        {
            if (model == null || model.ConnectionSettings == PrinterConnectSettingsEnum.Unsupported)
            {
                return Task.FromResult(false);
            }
            switch (setting)
            {
                case PrinterConnectSettingsEnum.AutoReconnect:
                    model.ConnectionSettings = value ? PrinterConnectSettingsEnum.METHOD_TCP : PrinterConnectSettingsEnum.INCHARGE;
                    return Task.FromResult(true);
                case PrinterConnectSettingsEnum.INCHARGE:
                case PrinterConnectSettingsEnum.OTHER:
                    model.ConnectionSettings = setting;
                    return Task.FromResult(true);
                default:
                    return Task.FromResult(false);
            }
        }

        /// <summary>
        /// The model is the first sealed PrinterModel type in the plug-in whose constructor takes
        /// (machineid, version, port, enqueue, D2C invoker, notification invoker).
        /// </summary>
        private async Task<PrinterModel> CreatePrinterModel(string machineid, string version, object port, string dllname)
        {
            var dllManager = _initializer.GetDllManagerInstance();
            if (string.IsNullOrEmpty(dllname) || !await dllManager.UpdateDlls(new HashSet<string> { dllname }))
            {
                return null;
            }
            Assembly assembly = dllManager.GetDllAssembly(dllname);
            if (assembly == null)
            {
                return null;
            }
            object[] args =
            {
                machineid, version, port,
                _initializer.GetEnqueueFunction(machineid),
                _initializer.GetModelD2CInvokeFunction(machineid),
                _initializer.GetModelNotificationInvokeFunction(machineid),
            };
            foreach (Type type in assembly.GetTypes().Where(t => t.IsSealed && !t.IsAbstract && typeof(PrinterModel).IsAssignableFrom(t)))
            {
                try
                {
                    if (Activator.CreateInstance(type, args) is PrinterModel model)
                    {
                        // A printer that moves to another port, or changes its connection
                        // setting, is stored with it.
                        model.PropertyChanged += async (s, e) =>
                        {
                            if ((e.PropertyName == "Port" || e.PropertyName == "ConnectionSettings") && _registered.TryGetValue(machineid, out var stored))
                            {
                                stored.Port = model.GetPort()?.ToString() ?? string.Empty;
                                stored.ConnectionSettings = model.ConnectionSettings;
                                await Save();
                            }
                        };
                        return model;
                    }
                }
                catch (Exception ex)
                {
                    Log.logger.Error($"Failed to create {type.FullName}: {ex.Message}");
                }
            }
            return null;
        }

        private async Task Save()
        {
            await _fileLock.WaitAsync();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ListFilePath) ?? ".");
                await File.WriteAllTextAsync(ListFilePath, JsonConvert.SerializeObject(_registered.Values.ToList(), Formatting.Indented));
            }
            catch (Exception ex)
            {
                Log.logger.Error($"Failed to store the printer list: {ex.Message}");
            }
            finally
            {
                _fileLock.Release();
            }
        }

        private class RegisteredPrinter
        {
            [JsonProperty("machineid")]
            public string Machineid { get; set; } = string.Empty;
            [JsonProperty("version")]
            public string Version { get; set; } = string.Empty;
            [JsonProperty("port")]
            public string Port { get; set; } = string.Empty;
            [JsonProperty("dllname")]
            public string DllName { get; set; } = string.Empty;
            [JsonProperty("connectionsettings")]
            public PrinterConnectSettingsEnum ConnectionSettings { get; set; } = PrinterConnectSettingsEnum.INCHARGE;
        }
    }
}
