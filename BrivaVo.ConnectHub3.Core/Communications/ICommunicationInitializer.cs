/*
 * Lets the communication layer pass socket commands and send results for a machine back to its
 * host. It also maps between machine ids, IP addresses and symbols, and reaches the DLL manager.
 */
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public interface ICommunicationInitializer
    {
        void ProcessSocketCommand(string machineid, SocketCommand command);
        string TranslateIPAddressToMachineid(IPAddress address);
        IPAddress TranslateMachineidToIPAddress(string machineid);
        string TranslateMachineidToSymbol(string machineid);
        void SetSendResult(string machineid, SendResult result);
        DLLManager GetDllManagerInstance();
    }
}
