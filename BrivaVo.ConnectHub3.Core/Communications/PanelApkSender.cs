using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Dlls;
using System.Net;
using System.Reflection;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    /// <summary>
    /// This class implements the ISender interface to create a sender for Printsv Data.
    /// Panel Data Sender sends commands by panel data.
    /// </summary>
    internal class PanelApkSender : ISender
    {
        public enum STATUS_CODE : int
        {
            ERROR_DATA              =  -1,  // Input data has a problem
            ERROR_COM_NOT_OPEN      =  -2,  // COM port cannot be opened
            ERROR_COM_SEND_TIMEOUT  =  -3,  // COM port send timeout
            ERROR_COM_RECV_TIMEOUT  =  -4,  // Did not receive response within the specified time
            ERROR_COM_RECV_DATA     =  -5,  // Received data has a problem
            ERROR_COM_SEND_ACK      =  -6,  // Send ACK response failed
            ERROR_COM_RECV_ACK      =  -7,  // Did not receive ACK response within the specified time or with incorrect contents

            NONE                    =  0,   // Completed successfully
            UPDATING                =  1,   // Ongoing
            UPDATE_SUCCESS          =  2,   // Completed successfully
        }

        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress?> GetIPAddress;
        const int BUFFER_SIZE = 2048;

        private readonly Func<DLLManager> GetDLLManager;

        public PanelApkSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress?> ipAddressGetFunction, Func<DLLManager> dllManagerGetFunction)
        {
            this.ProcessSocket = processSocketCommandFunction;
            this.GetIPAddress = ipAddressGetFunction;
            this.GetDLLManager = dllManagerGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command)
        {
            if (!object.Equals(command.protcol, "panel"))
            {
                return false;
            }
            return true;
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command)
        {
            // The implementation is loaded by reflection from a DLL through DLLManager. If the
            // type is missing, this throws before any progress or result is reported, and
            // SendingQueue's send task then faults, so the timer is never restarted.
            Type? sendClass = GetDLLManager.Invoke().GetDllAssembly("PanelApkSender.dll")?.GetType("BrivaVo.PanelApkSender.PanelApkSender");
            if (sendClass == null)
            {
                throw new NotImplementedException();
            }

            // This is a static call, since the target is null. The argument order must match the
            // DLL's Send signature: machine ID, IP address, data, then a callback that forwards
            // each progress JObject as a "panel" command.
            object? sendTask = sendClass?.InvokeMember
            (
                "Send",
                BindingFlags.InvokeMethod,
                null,
                null,
                new object[]
                {
                    machineid,
                    this.GetIPAddress(machineid)!,
                    
                    command.data!,
                    new Action<string, Newtonsoft.Json.Linq.JObject>((machineid, data) =>
                    {
                        SocketCommand sockcmd = new SocketCommand
                        {
                            protcol = "panel",
                            data = data,
                        };
                        this.ProcessSocket(machineid, sockcmd);
                        return;
                    })
                }
            );
            if (sendTask == null)
            {
                throw new NotImplementedException();
            }

            // The DLL's Send must return Task<bool>. Any other return type makes this cast throw.
            return await ((Task<bool>)sendTask) ? SendResult.NO_ERROR : SendResult.NO_RESPONSE;
        }
    }
}
