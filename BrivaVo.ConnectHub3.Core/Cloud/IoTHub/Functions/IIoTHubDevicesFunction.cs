/*
 * Contract for an IoT Hub direct-method handler that returns its response asynchronously.
 */
using Microsoft.Azure.Devices.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions
{
	public interface IIoTHubDevicesFunction
	{
		Task<MethodResponse> Run(MethodRequest methodRequest, object userContext);
	}
}
