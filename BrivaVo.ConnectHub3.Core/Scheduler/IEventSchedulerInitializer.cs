/*
 * Supplies the event scheduler with the printer commander, DLL manager, account manager,
 * device-to-cloud invoker and SQLite accessor it works with. Each one comes from the host through
 * its own getter.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Dlls;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.LocalResource.SQLiteAccessor;

namespace BrivaVo.ConnectHub3.Core.Scheduler
{
	public interface IEventSchedulerInitializer
	{
		PrinterCommander GetPrinterCommanderInstance();
		DLLManager GetDllManagerInstance();
        IAccountManager GetAccountManagerInterface();
		Func<JObject, Task<JObject>> GetD2CInvokeFunction();
        SQLiteAccessor GetSQLiteAccessorInstance();
	}
}
