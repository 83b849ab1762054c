/*
 * Lets the IoT Hub device layer reach the printer commander's list: each lookup resolves the
 * commander from the DI container and returns null for an unknown machine id.
 */
using Newtonsoft.Json.Linq;

using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Cloud;

using print = BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

class IoTHubDevicesInitializer : IIoTHubDevicesInitializer
{
  public print.PrinterParameter GetPrinterParameter(string machineid)
  {
    var commander = DIContainer.PrinterCommanderInstance();
    var dictionary = commander.PrinterList;
    // Checked first, so an unknown id returns null instead of throwing from the indexer.
    if(!dictionary.ContainsKey(machineid))
    {
      return null;
    }
    return dictionary[machineid].Parameter;
  }

  public print.PrinterModel GetPrinterModel(string machineid)
  {
    var commander = DIContainer.PrinterCommanderInstance();
    var dictionary = commander.PrinterList;
    if(!dictionary.ContainsKey(machineid))
    {
      return null;
    }
    return dictionary[machineid];
  }

  public void SetPrinterListChangedNotificationHandler(System.Collections.Specialized.NotifyCollectionChangedEventHandler handler)
  {
    DIContainer.PrinterCommanderInstance().PrinterList.CollectionChanged += handler;
    // The printers registered before the handler was set are handed over as a reset of the list.
    handler(DIContainer.PrinterCommanderInstance().PrinterList, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
  }

  /// <summary>
  /// The registered printer's Request; null for an unknown machine id.
  /// </summary>
  public Func<JObject, Action<bool, JObject>, bool> GetPrinterModelRequestFunction(string machineid)
  {
    var model = GetPrinterModel(machineid);
    // The delegate is bound to this model instance, so a later replacement in the list does not
    // change what it calls.
    return model == null ? null : model.Request;
  }

  public DLLManager GetDLLManagerInstance() => DIContainer.DLLManagerInstance();
  public IAccountManager GetAccountManagerInstance() => DIContainer.AccountManagerInstance();
  public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => DIContainer.CloudUploaderInstance().D2CInvoke;
}
