/*
 * Gives the event scheduler, through IEventSchedulerInitializer, the objects it works with. Each
 * getter reads DIContainer at the moment it is called and keeps nothing here, so the scheduler
 * gets whatever the container holds at that call.
 */
using Newtonsoft.Json.Linq;

using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub3.Core.Scheduler;
using BrivaVo.ConnectHub3.Maui.Models;

namespace BrivaVo.ConnectHub3.WPF.Models.Initializer;

/// <summary>
/// Hands the event scheduler the container's singletons.
/// </summary>
public class EventSchedulerInitializer : IEventSchedulerInitializer
{
  public PrinterCommander GetPrinterCommanderInstance() => DIContainer.PrinterCommanderInstance();
  public DLLManager GetDllManagerInstance() => DIContainer.DLLManagerInstance();
  public IAccountManager GetAccountManagerInterface() => DIContainer.AccountManagerInstance();
  /// <summary>
  /// The delegate is bound to the uploader fetched at this call, so invoking it later runs
  /// D2CInvoke on that instance.
  /// </summary>
  public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => DIContainer.CloudUploaderInstance().D2CInvoke;
  public SQLiteAccessor GetSQLiteAccessorInstance() => DIContainer.SQLiteAccessorInstance();
}
