using System.Reflection;
using BrivaVo.ConnectHub3.Core.Cloud.IoTHub;

namespace BrivaVo.ConnectHub3.Core.Dlls
{
	/// <summary>
	/// Downloads, versions and loads plug-in DLLs by name.
	/// </summary>
	public interface IDLLManagerInitializer
	{
		Task<bool> DownloadDLLs(HashSet<string> dllNames);
		Task<Dictionary<string,Version>> GetLatestVersions(HashSet<string> dllNames);
		/// <summary>
		/// force fetches the list again instead of returning the cached one.
		/// </summary>
		Task<Dictionary<string, Version>> GetDefaultDllVersions(bool force = false);
		Dictionary<string,Version> GetLocalDllVersions(HashSet<string> dllNames);
		Assembly GetDllAssembly(string dllName);
		/// <summary>
		/// Base type that loaded plug-in control types are expected to derive from.
		/// </summary>
		Type ControlBaseType();
		IoTHubDevices GetIoTHubDevicesInstance();
	}
}
