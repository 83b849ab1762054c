/*
 * Connects the printer commander to the app's services: the plug-in folder, a per-machine enqueue
 * on the communication sending queue, and the cloud uploader's invokers.
 */
using Newtonsoft.Json.Linq;

using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Cloud.API;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;

using print = BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

public class PrinterCommanderInitializer : IPrinterCommanderInitializer
{
  /// <summary>
  /// Same folder as DLLManagerInitializer's; the commander keeps printers.json in its parent,
  /// "BrivaVo Connect".
  /// </summary>
  public string DllFolderPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/dlls");

  public Func<print.SocketCommand, bool> GetEnqueueFunction(string machineid) => DIContainer.CommunicationInstance().SendingQueue.GetEnqueueFunction(machineid);

  public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => DIContainer.CloudUploaderInstance().D2CInvoke;
  public Func<JObject, Task<bool>> GetNotificationInvokeFunction() => DIContainer.CloudUploaderInstance().NotificationInvoke;

  public DLLManager GetDllManagerInstance() => DIContainer.DLLManagerInstance();

  /// <summary>
  /// Unlike GetD2CInvokeFunction, this uses the uploader the container keeps for the given machine
  /// id, which is handed to that printer's model.
  /// </summary>
  public Func<JObject, Task<JObject>> GetModelD2CInvokeFunction(string machineid) => DIContainer.CloudUploaderInstance(machineid).D2CInvoke;

  public Func<JObject, Task<bool>> GetModelNotificationInvokeFunction(string machineid) => DIContainer.CloudUploaderInstance(machineid).NotificationInvoke;

}
