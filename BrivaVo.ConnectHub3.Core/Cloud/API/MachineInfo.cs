/*
 * Wraps printer-machine cloud calls as request objects handed to a caller-supplied device-to-cloud
 * invoker. Each method builds a JObject with an endpoint path, a method name and a param object,
 * then awaits the invoker. It then reads the reply's "result" flag and, where needed, its
 * "content" field. A null invoker is replaced by a task yielding an empty JObject, so the call
 * reports failure instead of throwing.
 */
using Newtonsoft.Json.Linq;
using NLog;
using BrivaVo.Common;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
	public static class MachineInfo
	{
		public static async Task<bool> UploadMachineInfo(PrinterModel model, Func<JObject, Task<JObject>> d2cInvoker)
		{
			JObject d2cJObject = new()
			{
				["endpoint"] = "printers/machines/" + model.MachineID,
				["method"] = "Put",
				["param"] = new JObject
				{
					["machineid"] = model.MachineID,
					["machinetype"] = model.PrinterType
				}
			};

			// With no invoker the reply is an empty object, which the HasValues check below turns
			// into false.
			JObject resultJObject = await (d2cInvoker?.Invoke(d2cJObject) ?? Task.Run(() => { return new JObject(); }));

			if (resultJObject == null || !resultJObject.HasValues) { return false; }

			// A missing, null or non-boolean "result" counts the same as false.
			if (JsonParser.ToObject<bool?>(resultJObject["result"]) is not bool result || result == false) { return false; }

			return true;
		}

		/// <summary>
		/// Revoke the Machine's CompanyID from the Cloud.
		/// </summary>
		/// <param name="machineid">The Machine ID of the Printer.</param>
		/// <param name="d2cInvoke">The function invoking Direct Method Process.</param>
		/// <returns>true: Revoke succeeded, false: Revoke failed</returns>
		public static async Task<bool> RevokeCompanyID(string machineid, Func<JObject, Task<JObject>> d2cInvoke)
		{
			JObject d2cJObject = new()
			{
				["endpoint"] = $"printers/machines/{machineid}/revoke",
				["method"] = "Put",
				["param"] = new JObject()
			};

			JObject resultJObject = await (d2cInvoke?.Invoke(d2cJObject) ?? Task.Run(() => { return new JObject(); }));

			if (resultJObject == null || !resultJObject.HasValues) { return false; }

			if (JsonParser.ToObject<bool?>(resultJObject["result"]) is bool result && result)
			{ return true; }

			return false;
		}

		public static async Task<int> CheckMachineStatus(string machineid, Func<JObject, Task<JObject>> d2cInvoker) 
		{
			JObject d2cJObject = new()
			{
				["endpoint"] = $"printers/machines/{machineid}",
				["method"] = "Get",
				["param"] = new JObject()
			};

			JObject resultJObject = await (d2cInvoker?.Invoke(d2cJObject) ?? Task.Run(() => { return new JObject(); }));

			if (resultJObject == null || !resultJObject.HasValues) { return -1; }

			if (JsonParser.ToObject<bool?>(resultJObject["result"]) is bool result && result)
			{
				// The content field holds JSON as a string, so it is read as text and parsed a
				// second time. Every failure path returns -1, so callers cannot tell a missing
				// reply from a malformed one.
				JObject content = JsonParser.ToObject<string>(resultJObject["content"]).FromObject<JObject>();

				if (content?.ContainsKey("status") is true)
				{
					if (JsonParser.ToObject<int?>(content["status"]) is int status)
					{
						return status;
					}
					else
					{
						return -1;
					}
				}
				else
				{
					return -1;
				}
			}

			return -1;
		}

		public class NicknameClass()
		{
			public string Machineid = string.Empty;
			public string Nickname = string.Empty;
		}
		public static async Task<List<NicknameClass>> GetNickname(List<string> machineidList, Func<JObject, Task<JObject>> d2cInvoker)
		{
			// All ids go out as one comma-separated value, e.g. ["A1","B2"] becomes "A1,B2"; an
			// empty list sends an empty string.
			string machineids = String.Join(",", machineidList);

			JObject d2cJObject = new()
			{
				["endpoint"] = "printers/machine/nickname",
				["method"] = "Get",
				["param"] = new JObject
				{
					["machineid"] = machineids
				}
			};

			JObject resultJObject = await (d2cInvoker?.Invoke(d2cJObject) ?? Task.Run(() => { return new JObject(); }));

			List<NicknameClass> list = new();

			// Convert.ToBoolean maps a missing or null result to false, which leaves the list
			// empty.
			if(Convert.ToBoolean(JsonParser.ToObject<bool?>(resultJObject["result"])))
			{
				if(JsonParser.FromObject<JArray>(JsonParser.ToObject<string>(resultJObject["content"])) is JArray content)
				{
					foreach (JToken item in content)
					{
						// Entries that are not objects, or that lack either key, are skipped, so
						// the list may be shorter than the ids requested.
						if(item is JObject itemObject && itemObject.ContainsKey("machineid") && itemObject.ContainsKey("nickname"))
						{
							list.Add(new NicknameClass()
							{
								Machineid = JsonParser.ToObject<string>(itemObject["machineid"]) ?? string.Empty,
								Nickname = JsonParser.ToObject<string>(itemObject["nickname"]) ?? string.Empty
							});
						}
					}
				}
				
			}

			return list;
		}
	}
}
