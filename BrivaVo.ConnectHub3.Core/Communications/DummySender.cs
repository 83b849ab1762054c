/*
 * Stub sender: IsSupported refuses every command, so SendingQueue never picks it, and Send reports
 * success without sending anything.
 */
using BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public class DummySender : ISender
    {
        public bool IsSupported(string machineid, SocketCommand command)
        {
            return false;
        }

        public Task<SendResult> Send(string machineid, SocketCommand command)
        {
            return Task.FromResult(SendResult.NO_ERROR);
        }
    }
}
