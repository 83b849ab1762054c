/*
 * Supplies what the IoT Hub device layer needs from its host. This covers printer model and
 * parameter lookups and request functions for each machine id, a printer-list change subscription,
 * and the shared DLL manager, account manager and device-to-cloud invoker.
 */
using System.Collections.Specialized;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub
{
	public interface IIoTHubDevicesInitializer
	{
		void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler);
		Func<JObject, Action<bool, JObject>, bool> GetPrinterModelRequestFunction(string machineid);
		PrinterParameter GetPrinterParameter(string machineid);
		PrinterModel GetPrinterModel(string machineid);
		DLLManager GetDLLManagerInstance();
		IAccountManager GetAccountManagerInstance();
		Func<JObject, Task<JObject>> GetD2CInvokeFunction();
	}
}
