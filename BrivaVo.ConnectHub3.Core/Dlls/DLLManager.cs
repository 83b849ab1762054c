/*
 * Keeps plugin DLLs current and builds objects from them through reflection. Every version lookup
 * and download goes through the injected initializer. The sync and check methods compare a server
 * version map with the local one, then download or report the names that are missing locally or
 * older. processDllList collects names passed to UpdateDlls so that CheckSeriesDllUpdate can check
 * them again later. Control objects come from the first suitable type in an assembly, get IoT Hub
 * twin and direct-method delegates, and are recorded in moduleList. The printer search methods
 * call into search assemblies by type and member name and flatten the results to JSON or
 * USBSearchPrinterResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub3.Core.Utility;

namespace BrivaVo.ConnectHub3.Core.Dlls
{
    /// <summary>
    /// DLLManager
    /// 
    /// This class is responsible for managing the DLLs.
    /// Tasks like below can be performed.
    ///     - Download DLLs from the server with factory dependent way
    ///     - Load & Execute the DLLs (especially Control class)
    ///     - Control Control DLLs
    ///     
    ///  DLLの管理を行うクラス。
    /// 次のタスクを実行する。
    ///   - ファクトリに依存した方法でサーバーからDLLをダウンロードする
    ///   - DLLのロードと実行（特にコントロールクラスが対象）
    ///   - コントロールDLLの制御
    /// </summary>
    public class DLLManager
    {
        /// <summary>
        /// Supplies every version map, download, assembly load, control base type and IoT Hub
        /// client used in this class.
        /// </summary>
        private readonly IDLLManagerInitializer _initializer;


        /// <summary>
        /// Names of series DLLs requested through UpdateDlls, with null and empty names left out;
        /// CheckSeriesDllUpdate reads it and also removes entries from it.
        /// </summary>
        public HashSet<string> processDllList = new HashSet<string>();
        /// <summary>
        /// Cache keyed by DLL name for CreateDefaultModuleControl, so each name yields one shared
        /// module instance.
        /// </summary>
        private Dictionary<string, object> _defaultModuleList = new Dictionary<string, object>();
        /// <summary>
        /// Every module built by either Create method, in creation order; nothing in this class
        /// removes entries.
        /// </summary>
        public List<object> moduleList = new List<object>();


        public DLLManager(IDLLManagerInitializer initializer)
        {
            _initializer = initializer;
        }

        /// <summary>
        /// DLL Download from server
        /// DLLの入手
        /// </summary>
        /// <param name="filenameList">filename list to download. ダウンロードしたいDLL名のリスト</param>
        /// <returns>Download status</returns>
        private async Task<bool> Download(HashSet<string> filenameList)
        {
            // The initializer's result is returned as is, and callers read false as a failed sync
            // or update.
            return await _initializer.DownloadDLLs(filenameList);
        }

        public async Task<bool> SyncDefaultDlls()
        {
            // Passing true fetches the list again. An empty list from the server is taken as
            // failure, so the caller cannot tell that apart from "nothing to sync".
            var serverDllList = await _initializer.GetDefaultDllVersions(true);
            if (serverDllList.Count == 0)
                return false;

            var localDllList = _initializer.GetLocalDllVersions(serverDllList.Keys.ToHashSet());

            //Check miss or mismatch
            HashSet<string> updateRequiredDlls = new HashSet<string>();
            foreach (var serverDll in serverDllList)
            {
                // A name is queued when it has no local version or its server version compares
                // greater. For example, server 3 against local 2 queues it, while server 2 against
                // local 3 does not, so a newer local copy is left alone.
                if ((localDllList.ContainsKey(serverDll.Key) == false) ||
                    (serverDll.Value > localDllList[serverDll.Key]))
                {
                    // The old version is logged as an empty string when the DLL is absent locally.
                    Log.logger.Info(
                        $"Need to update {serverDll.Key}. Version : {(localDllList.ContainsKey(serverDll.Key) ? localDllList[serverDll.Key] : string.Empty)} -> {serverDll.Value}");
                    updateRequiredDlls.Add(serverDll.Key);
                }
            }

            //Check update required DLL
            if (updateRequiredDlls.Count == 0)
            {
                // Having nothing to download counts as a successful sync.
                return true;
            }

            Log.logger.Info("Start to syncronize.");

            //Download & MD5 check
            if (!(await Download(updateRequiredDlls)))
                return false;

            return true;
        }

        public async Task<bool> CheckDefaultDllUpdate()
        {
            // Uses the same comparison as SyncDefaultDlls but downloads nothing. It returns at the
            // first DLL that needs an update, and an empty server list reports no update.
            var serverDllList = await _initializer.GetDefaultDllVersions(true);
            if (serverDllList.Count == 0)
                return false;

            var localDllList = _initializer.GetLocalDllVersions(serverDllList.Keys.ToHashSet());
            foreach (var serverDll in serverDllList)
            {
                if ((localDllList.ContainsKey(serverDll.Key) == false) ||
                    (serverDll.Value > localDllList[serverDll.Key]))
                {
                    return true;
                }
            }

            return false;
        }

        public async Task<bool> CheckSeriesDllUpdate()
        {
            //Remove Default Dll
            var seriesDllList =  processDllList;
            // Called without the true argument that SyncDefaultDlls and CheckDefaultDllUpdate
            // pass.
            var defaultDllList = await _initializer.GetDefaultDllVersions();
            // Removes names that are also default DLL keys, and empty names. For example, {A, B,
            // ""} with default key A leaves {B}.
            seriesDllList.RemoveWhere(x => (defaultDllList.Keys.ToList().Contains(x) || string.IsNullOrEmpty(x)));

            if (seriesDllList == null || seriesDllList.Count == 0)
                return false;

            // Only the remaining series names are queried, and an empty reply is read as no
            // update.
            var serverDllList = await _initializer.GetLatestVersions(seriesDllList);
            if (serverDllList.Count == 0)
                return false;

            var localDllList = _initializer.GetLocalDllVersions(serverDllList.Keys.ToHashSet());
            foreach (var serverDll in serverDllList)
            {
                if ((localDllList.ContainsKey(serverDll.Key) == false) ||
                    (serverDll.Value > localDllList[serverDll.Key]))
                {
                    return true;
                }
            }

            return false;
        }

        public async Task<bool> UpdateDlls(HashSet<string> dllNames)
        {
            foreach (var dllName in dllNames)
            {
                // Requested names are remembered for later CheckSeriesDllUpdate calls even if the
                // download below fails.
                if (!processDllList.Contains(dllName) && !string.IsNullOrEmpty(dllName))
                    processDllList.Add(dllName);
            }

            //Get DLL version on server
            var serverDllList = await _initializer.GetLatestVersions(dllNames);
            // Unlike SyncDefaultDlls, an empty server reply counts as success here, so it does not
            // fail the update.
            if (serverDllList.Count == 0)
                return true;

            //Get DLL version on Local
            var localDllList = _initializer.GetLocalDllVersions(serverDllList.Keys.ToHashSet());

            //Check miss or mismatch
            HashSet<string> updateRequiredDlls = new HashSet<string>();
            foreach (var serverDll in serverDllList)
            {
                // Same rule as the other checks: the DLL is missing locally, or the server version
                // compares greater.
                if ((localDllList.ContainsKey(serverDll.Key) == false) ||
                    (serverDll.Value > localDllList[serverDll.Key]))
                {
                    updateRequiredDlls.Add(serverDll.Key);
                }
            }

            //Check update required DLL
            if (updateRequiredDlls.Count == 0)
            {
                return true;
            }

            //Download & MD5 check
            return await Download(updateRequiredDlls);
        }

        /// <summary>
        /// Passes straight to the initializer; CreateControl and the search methods use the same
        /// lookup.
        /// </summary>
        public Assembly GetDllAssembly(string dllName)
        {
            return _initializer.GetDllAssembly(dllName);
        }

        



        /// <summary>
        /// Returns the cached module when dllName already has one, and the constructor arguments
        /// are then ignored. Otherwise it builds the module, caches it and wires the IoT Hub
        /// delegates once. When creation fails it returns null and caches nothing, so a later call
        /// tries again.
        /// </summary>
        public async Task<object> CreateDefaultModuleControl(string dllName, object[] constructor)
        {
            if(!_defaultModuleList.ContainsKey(dllName))
            {
                var module = await CreateControl(dllName, constructor);
                if (module is null)
                    return null;

                moduleList.Add(module);
                _defaultModuleList.Add(dllName, module);

                //Implement device twin function
                var twinMethod = module.GetType().GetMethod("GetUpdateDeviceTwinMethod");
                // The method is found by name on the module's runtime type. When present, it is
                // invoked once with a delegate to UpdateReportedPropertiesAsync, which gives the
                // module a way to push reported properties.
                if (twinMethod != null)
                {
                    Func<Dictionary<string, object>, Task<bool>> twinFunction = _initializer.GetIoTHubDevicesInstance().UpdateReportedPropertiesAsync;
                    twinMethod.Invoke(module, new object[] { twinFunction });
                }

                //Implement direct method function
                var directMethodRegisterMethod = module.GetType().GetMethod("GetDirectMethodRegisterMethod");
                if (directMethodRegisterMethod != null)
                {
                    // The module receives RegisterDirectMethod as a delegate that takes a string,
                    // a MethodCallback and an object.
                    Func<string, MethodCallback, object, Task<bool>> directMethodRegisterFunction = _initializer.GetIoTHubDevicesInstance().RegisterDirectMethod;
                    directMethodRegisterMethod.Invoke(module, new object[] { directMethodRegisterFunction });
                }
            }

            return _defaultModuleList[dllName];
        }

        /// <summary>
        /// Builds a new module on every call, with the same delegate wiring as the default path.
        /// The module goes into moduleList but not into the cache, so two calls with one name give
        /// two instances.
        /// </summary>
        public async Task<object> CreateSubModuleControl(string dllName, object[] constructor)
        {
            //NOTE: as for modules created by this method, it wont be cached & won't be deleted.

            var module = await CreateControl(dllName, constructor);
            if (module == null)
                return null;

            moduleList.Add(module);

            //Implement device twin function
            var twinMethod = module.GetType().GetMethod("GetUpdateDeviceTwinMethod");
            if (twinMethod != null)
            {
                Func<Dictionary<string, object>, Task<bool>> twinFunction = _initializer.GetIoTHubDevicesInstance().UpdateReportedPropertiesAsync;
                twinMethod.Invoke(module, new object[] { twinFunction });
            }

            //Implement direct method function
            var directMethodRegisterMethod = module.GetType().GetMethod("GetDirectMethodRegisterMethod");
            if (directMethodRegisterMethod != null)
            {
                Func<string, MethodCallback, object, Task<bool>> directMethodRegisterFunction = _initializer.GetIoTHubDevicesInstance().RegisterDirectMethod;
                directMethodRegisterMethod.Invoke(module, new object[] { directMethodRegisterFunction });
            }

            return module;
        }

        /// <summary>
        /// Scans the assembly's types in GetTypes order. It returns the first concrete, sealed type
        /// deriving from ControlBaseType whose constructor accepts the given arguments without
        /// throwing. Constructor exceptions, including having no matching constructor, are
        /// swallowed and the scan moves on. The work is synchronous and wrapped with
        /// Task.FromResult, so a missing assembly or no match gives a completed task holding null.
        /// </summary>
        private Task<object> CreateControl(string dllName, object[] constructor)
        {
            Assembly dllAssembly = _initializer.GetDllAssembly(dllName);
            if (dllAssembly is not null)
            {
                foreach (Type type in dllAssembly.GetTypes())
                {
                    // クラス属性である Attributes プロパティを取得
                    TypeAttributes attributes = type.Attributes;

                    // abstractでなく、sealedな型を取得
                    if ((attributes & TypeAttributes.Abstract) != 0 || (attributes & TypeAttributes.Sealed) == 0)
                        continue;

                    //基底クラスの型を抽出
                    Type baseType = type;
                    // Walks up the inheritance chain. The loop stops either at the control base
                    // type or at null after Object, and the check below tells these two cases
                    // apart.
                    while (baseType != null)
                    {
                        if (baseType == _initializer.ControlBaseType())
                            break;
                        baseType = baseType.BaseType;
                    }

                    //基底クラスが違うものは抽出しない
                    if (baseType != _initializer.ControlBaseType())
                        continue;

                    //インスタンス化し、返却
                    try
                    {
                        var module = Activator.CreateInstance(type, constructor);
                        if (module is not null)
                        {
                            return Task.FromResult(module);
                        }
                    }
                    catch { }
                }
            }

            return Task.FromResult<object>(null)!;
        }


        /// <summary>
        /// 複雑な処理をやってはならない
        /// </summary>
        public Task<JObject> EVLEBEXSearch(IPAddress ipAddress)
        {
            // Every failure, from a missing assembly or type to a null property, is thrown and
            // then turned into {"result": false} by the catch below, so the caller always receives
            // a JObject.
            try
            {
                var dllAssembly = _initializer.GetDllAssembly("EVLEBEXPrinterSearch.dll");
                if (dllAssembly == null)
                    throw new NotImplementedException("target: EVLEBEXPrinterSearch.dll");

                var searchType = dllAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");
                if (searchType == null)
                    throw new NotImplementedException("target: PrinterSearcher");
                var printerInfoType = dllAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo");
                if (printerInfoType == null)
                    throw new NotImplementedException("target: PrinterInfo");

                // The second slot receives the out argument of SearchPrinterInfo. Reflection
                // writes by-reference arguments back into this array, so args[1] holds the
                // PrinterInfo object after the call.
                var args = new object[] { ipAddress, null };
                var invokeResult = searchType?.InvokeMember("SearchPrinterInfo", BindingFlags.InvokeMethod, null, null, args);
                // A null return, for example from a method returning void, is treated as a missing
                // member.
                if (invokeResult == null)
                    throw new NotImplementedException("target: SearchPrinterInfo");

                // Only a boxed true counts as found; false or any non-bool return gives {"result":
                // false}.
                if (invokeResult is bool ivResult && ivResult == true)
                {
                    var result = new EthernetSearchPrinterResult()
                    {
                        Result = true,
                        Machineid = printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, args[1], null) as string ?? throw new NotImplementedException("GetProperty: Machineid"),
                        Version = printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, args[1], null) as string ?? throw new NotImplementedException("GetProperty: Version"),
                        Dllname = printerInfoType?.InvokeMember("DllName", BindingFlags.GetProperty, null, args[1], null) as string ?? throw new NotImplementedException("GetProperty: DllName"),
                        IPAddress = ipAddress.ToString(),
                    };
                    // A found printer becomes an object with the keys result, machineid, version,
                    // dllname and ipaddress.
                    return Task.FromResult(JsonParser.FromObject<JObject>(result) ?? throw new InvalidCastException("failed to convert to JObject"));
                }
                else
                    return Task.FromResult(new JObject { ["result"] = false });
            }
            catch (Exception ex)
            {
                Log.logger.Info($"SearchPrinterException: {ex.Message}");
                return Task.FromResult(new JObject { ["result"] = false });
            }
        }
        /// <summary>
        /// The JsonProperty names give lower-case keys, so a success object and the {"result":
        /// false} failure object share the result key.
        /// </summary>
        private class EthernetSearchPrinterResult
        {
            [JsonProperty("result")]
            public bool Result;
            [JsonProperty("machineid")]
            public string Machineid;
            [JsonProperty("version")]
            public string Version;
            [JsonProperty("dllname")]
            public string Dllname;
            [JsonProperty("ipaddress")]
            public string IPAddress;
        }

        //NOTE: Do not use this method.
        public bool EVLEBEXSearch(IPAddress ipAddress, out string machineid, out string version, out string dllname)
        {
            // Unlike the JObject overload, this one catches no exceptions. A missing assembly or a
            // false search result sets all three outputs to null and returns false.
            var dllAssembly = _initializer.GetDllAssembly("EVLEBEXPrinterSearch.dll");
            if (dllAssembly != null)
            {
                var searchType = dllAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");
                if (searchType == null)
                    throw new NotImplementedException();
                var printerInfoType = dllAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo");
                if (printerInfoType == null)
                    throw new NotImplementedException();

                var args = new object[] { ipAddress, null };
                var invokeResult = searchType?.InvokeMember("SearchPrinterInfo", BindingFlags.InvokeMethod, null, null, args);
                if (invokeResult == null)
                    throw new NotImplementedException();

                if (invokeResult is bool ivResult && ivResult == true)
                {
                    machineid = printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, args[1], null) as string ?? throw new NotImplementedException();
                    version = printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, args[1], null) as string ?? throw new NotImplementedException();
                    dllname = printerInfoType?.InvokeMember("DllName", BindingFlags.GetProperty, null, args[1], null) as string ?? throw new NotImplementedException();

                    return true;
                }
            }
            machineid = null;
            version = null;
            dllname = null;
            return false;
        }



        /// <summary>
        /// Asks the static SearchPrinter for all printers and awaits it. The return value must be
        /// exactly a Task&lt;List&lt;object&gt;&gt;, or the member is treated as missing. Any
        /// exception inside the try, including one caused by a single bad entry, discards every
        /// result and gives an empty array.
        /// </summary>
        public async Task<JArray> EVLEBEXSearchBymDNS()
        {
            try
            {
                var dllAssembly = _initializer.GetDllAssembly("EVLEBEXPrinterSearch.dll")
                    ?? throw new NotImplementedException("target: EVLEBEXPrinterSearch.dll");

                var searcherType = dllAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher")
                    ?? throw new NotImplementedException("target: PrinterSearcher");
                var printerInfoType = dllAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo")
                    ?? throw new NotImplementedException("target: PrinterInfo");

                // Invoked with null arguments, so only a parameterless static SearchPrinter
                // matches.
                var invokeTargetObject = searcherType.InvokeMember("SearchPrinter", BindingFlags.InvokeMethod, null, null, null);
                var invokeResult = await (invokeTargetObject as Task<List<object>>
                    ?? throw new NotImplementedException("target: SearchPrinter"));
                if (invokeResult is not IEnumerable<object> printerInfoList)
                    throw new InvalidCastException("Failed to cast");

                JArray result = new JArray();
                foreach (var printerInfo in printerInfoList)
                {
                    // Each entry must be exactly PrinterInfo, not a subclass; any other type
                    // aborts the whole search.
                    if (printerInfo.GetType() != printerInfoType)
                        throw new InvalidCastException();

                    // A null Machineid throws, while an empty one is skipped below without the
                    // other properties being read.
                    var machineid = printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, printerInfo, null) as string
                        ?? throw new NotImplementedException($"failed to get Machineid (object: {printerInfo})");

                    //Skip empty entry
                    if (!string.IsNullOrEmpty(machineid))
                    {
                        var version = printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, printerInfo, null) as string
                            ?? throw new NotImplementedException($"failed to get version (machineid: {machineid})");
                        var address = printerInfoType.InvokeMember("Address", BindingFlags.GetProperty, null, printerInfo, null) as IPAddress
                            ?? throw new NotImplementedException($"failed to get Address (machineid: {machineid})");
                        var dllName = printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null, printerInfo, null) as string
                            ?? throw new NotImplementedException($"failed to get DllName (machineid: {machineid})");
                        // If JSON conversion yields null, a {"result": false} placeholder is added
                        // instead, so the array gets one element per non-empty entry.
                        result.Add(JsonParser.FromObject<JObject>(new EthernetSearchPrinterResult()
                        {
                            Result = true,
                            Machineid = machineid,
                            Version = version,
                            Dllname = dllName,
                            IPAddress = address.ToString(),
                        }) ?? new JObject { ["result"] = false });
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Log.logger.Info($"SearchPrinterException: {ex.Message}");
                return new JArray();
            }
        }


        /// <summary>
        /// Looks up a USB printer for the given driver name through USBPrinterSearch.dll. Every
        /// failure falls through to a result with all strings null and result false: a missing
        /// assembly, a return that is not Task&lt;object&gt;, a result of another type, or any
        /// exception.
        /// </summary>
        public async Task<USBSearchPrinterResult> USBSearchPrinterByDriverName(string driverName)
        {
            USBSearchPrinterResult ret = new USBSearchPrinterResult();
            try
            {
                var dllAssembly = _initializer.GetDllAssembly("USBPrinterSearch.dll");
                if (dllAssembly != null)
                {
                    var searchType = dllAssembly?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
                    if (searchType == null)
                        throw new NotImplementedException();
                    var printerInfoType = dllAssembly?.GetType("BrivaVo.USBPrinterSearch.PrinterInfo");
                    if (printerInfoType == null)
                        throw new NotImplementedException();

                    if (printerInfoType == null || searchType == null)
                    {
                        ret.machineid = null;
                        ret.version = null;
                        ret.dllname = null;
                        ret.symbolicname = null;
                        ret.result = false;
                        return ret;
                    }

                    // The driver name is the only argument. The method must return a Task<object>
                    // that resolves to a PrinterInfo.
                    var invokeResult = searchType?.InvokeMember("SearchPrinterInfo", BindingFlags.InvokeMethod, null, null, new object[] { driverName });
                    var resultObject = await (invokeResult as Task<object> ?? throw new NotImplementedException());
                    if (resultObject.GetType() == printerInfoType)
                    {
                        ret.machineid = printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, resultObject, null) as string ?? throw new NotImplementedException();
                        ret.version = printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, resultObject, null) as string ?? throw new NotImplementedException();
                        ret.dllname = printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null, resultObject, null) as string ?? throw new NotImplementedException();
                        ret.symbolicname = printerInfoType.InvokeMember("SymbolicName", BindingFlags.GetProperty, null, resultObject, null) as string ?? throw new NotImplementedException();




                        // result is true only for a non-empty machine id, even after all four
                        // properties have been read.
                        ret.result = !string.IsNullOrEmpty(ret.machineid);
                        return ret;
                    }
                }
            }
            catch { }

            ret.machineid = null;
            ret.version = null;
            ret.dllname = null;
            ret.symbolicname = null;
            ret.result = false;
            return ret;
        }

        public List<string> USBDriverList()
        {
            // Any null in this chain, whether from a missing assembly, a missing type or a null
            // return, ends in NotImplementedException, which this method does not catch. A
            // non-null value of another type gives an empty list instead.
            var driverList = this.GetDllAssembly("USBPrinterSearch.dll")?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher")?.InvokeMember("GetDriverList", BindingFlags.InvokeMethod, null, null, new object[] { })
                ?? throw new NotImplementedException();
            if (driverList is not List<string> drivers)
                return new List<string>();

            return drivers;
        }

        /// <summary>
        /// Result holder filled by USBSearchPrinterByDriverName; on failure every string is null
        /// and result is false.
        /// </summary>
        public class USBSearchPrinterResult
        {
            public bool result;
            public string machineid;
            public string version;
            public string dllname;
            public string symbolicname;
        }
    }
}
