/*
 * Connects the UDP receiver and the sending queue to the application by handing them delegates to
 * its own methods, and each of those methods forwards unchanged to the injected
 * ICommunicationInitializer. Incoming UDP data is mapped from the sender's address to a machine id
 * and passed on as a SocketCommand. Outgoing work uses the reverse mapping, symbol lookup,
 * send-result reporting and the DLLManager.
 */
using System.Net;
using System.Net.Sockets;
using System.Xml.Schema;
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// Communication
    /// 
    /// This class offers the methods for communication.
    /// These methods are full-duplex (TCP) & UDP.
    ///
    /// 通信用のメソッドを提供するクラス。
    /// 全二重（TCP)とUDPの両方に対応。
    /// </summary>
    public class Communication
    {
        private UDPReceiver UdpReceiver;
        public SendingQueue SendingQueue;
        private readonly ICommunicationInitializer _initializer;

        public Communication(ICommunicationInitializer initializer)
        {
            // Set before the receiver and queue are built, so any callback they make, even from
            // their constructors, reaches an assigned initializer.
            _initializer = initializer;

            UdpReceiver = new UDPReceiver(ProcessSocketCommand, TranslateIPAddressToMachineid);
            // The queue also gets ProcessSocketCommand, so commands from either side reach the
            // same handler.
            this.SendingQueue = new SendingQueue(ProcessSocketCommand, TranslateMachineidToIPAddress, TranslateMachineidToSymbol, SetSendResult, GetDLLManager);
        }

        public void ProcessSocketCommand(string machineid, SocketCommand command)
        {
            _initializer.ProcessSocketCommand(machineid, command);
        }

        public string TranslateIPAddressToMachineid(IPAddress address)
        {
            return _initializer.TranslateIPAddressToMachineid(address);
        }

        public IPAddress TranslateMachineidToIPAddress(string machineid)
        {
            return _initializer.TranslateMachineidToIPAddress(machineid);
        }

        public string TranslateMachineidToSymbol(string machineid)
        {
            return _initializer.TranslateMachineidToSymbol(machineid);
        }

        public void SetSendResult(string machineid, SendResult result)
        {
            _initializer.SetSendResult(machineid, result);
        }

        public DLLManager GetDLLManager()
        {
            return _initializer.GetDllManagerInstance();
        }
    }


}
