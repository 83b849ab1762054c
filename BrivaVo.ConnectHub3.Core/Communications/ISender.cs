using BrivaVo.Common;

namespace BrivaVo.ConnectHub3.Core.Communications
{
	public interface ISender
	{
		/// <summary>
		/// Send reports the outcome as a SendResult instead of throwing for printer-side failures.
		/// </summary>
		Task<SendResult> Send(string machineid, SocketCommand command);
		/// <summary>
		/// Shows whether this sender can handle the command for the given machine.
		/// </summary>
		bool IsSupported(string machineid, SocketCommand command);
	}

	/// <summary>
	/// Represents the result of a printer command execution.
	/// </summary>
	public enum SendResult
	{
		/// <summary>
		/// No errors occurred and the printer processed the command successfully.
		/// </summary>
		NO_ERROR,
		OK = NO_ERROR,
		/// <summary>
		/// The printer could not be found on the network.
		/// </summary>
		OFFLINE,
		/// <summary>
		/// The printer is on the network but not responding.
		/// </summary>
		NO_RESPONSE,
		/// <summary>
		/// The printer received the command but reported an error.
		/// </summary>
		COMMAND_ERROR,
		/// <summary>
		/// The command was withdrawn before it reached the printer.
		/// </summary>
		CANCELED
	}
}
