/*
 * Connects the communication layer to the printers in the PrinterCommander singleton's
 * PrinterList, keyed by machine id. It routes socket commands to a printer, maps machine ids to
 * and from the printer's port value (an IPAddress or a string symbol), and updates connection
 * status from send results. Empty or unknown ids are ignored or give an empty or zero result.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Commander;
using BrivaVo.ConnectHub3.Core.Communications;
using BrivaVo.ConnectHub3.Core.Dlls;
using System.Net;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer;

public class CommunicationInitializer : ICommunicationInitializer
{
    public void ProcessSocketCommand(string machineid, SocketCommand command)
    {
        if (string.IsNullOrEmpty(machineid)) return;
        // The printer is looked up only when the id is present, so an unknown id ends the call
        // without an exception.
        var printer = DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid) ? DIContainer.PrinterCommanderInstance().PrinterList[machineid] : null;
        if (printer is null) return;
        printer.ProcessSocketCommand(command);
    }

    public string TranslateIPAddressToMachineid(System.Net.IPAddress address)
    {
        foreach(var printer in DIContainer.PrinterCommanderInstance().PrinterList)
        {
            // The first printer whose port equals the address wins; string.Empty is returned when
            // none match.
            if(printer.Value.GetPort().Equals(address))
            {
                return printer.Key;
            }
        }
        return string.Empty;
    }

    public IPAddress TranslateMachineidToIPAddress(string machineid)
    {
        if (string.IsNullOrEmpty(machineid)) return new System.Net.IPAddress(new byte[4] { 0, 0, 0, 0 });
        if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid) && DIContainer.PrinterCommanderInstance().PrinterList[machineid].GetPort() is System.Net.IPAddress p) return p;
        return new System.Net.IPAddress(new byte[4] { 0, 0, 0, 0 });
    }

    public string TranslateMachineidToSymbol(string machineid)
    {
        if (string.IsNullOrEmpty(machineid)) return string.Empty;
        // A symbol is returned only when the port value is a string.
        if (DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid) && DIContainer.PrinterCommanderInstance().PrinterList[machineid].GetPort() is string p) return p;
        return string.Empty;
    }

    public void SetSendResult(string machineid, SendResult result)
    {
        if (string.IsNullOrEmpty(machineid)) return;
        var printer = DIContainer.PrinterCommanderInstance().PrinterList.ContainsKey(machineid) ? DIContainer.PrinterCommanderInstance().PrinterList[machineid] : null;
        // Example: an Offline printer stays Offline and CANCELED changes nothing; otherwise OK
        // sets Online and any other result sets Unstable.
        if (printer is null || printer.ConnectionStatus is PrinterConnectStatusEnum.Offline) return;
        if (result == SendResult.CANCELED) return;
        printer.ConnectionStatus = (result == SendResult.OK) ? PrinterConnectStatusEnum.Online : PrinterConnectStatusEnum.Unstable;
    }

    public DLLManager GetDllManagerInstance()
    {
        return DIContainer.DLLManagerInstance();
    }
}
