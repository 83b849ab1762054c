/*
 * Supplies the printer commander's dependencies. These are the DLL folder and manager, a shared
 * device-to-cloud invoker and notification sender, and variants for one machine. Among those
 * variants is the function that queues socket commands for a single printer.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Cloud;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Core.Commander
{
    public interface IPrinterCommanderInitializer
    {
        string DllFolderPath();
        /// <summary>
        /// The enqueue function and the model invokers are chosen by machine ID.
        /// </summary>
        Func<SocketCommand, bool> GetEnqueueFunction(string machineid);
        Func<JObject, Task<JObject>> GetD2CInvokeFunction();
        DLLManager GetDllManagerInstance();
        Func<JObject, Task<bool>> GetNotificationInvokeFunction();
        Func<JObject, Task<JObject>> GetModelD2CInvokeFunction(string machineid);
        Func<JObject, Task<bool>> GetModelNotificationInvokeFunction(string machineid);
    }
}
