/*
 * An IoT Hub direct-method handler that collects a machine's stored printer parameters, adds the
 * machine ID, an upload timestamp and a format version, and wraps them in a diagnostic upload
 * service request. That request is passed to the request function the initializer returns for the
 * machine, and the function's boolean result becomes the reply. The work runs synchronously and is
 * returned as a completed task.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using BrivaVo.Unifi;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions {

    public class UploadSpotParameter : IoTHubCommonFunction, IIoTHubDevicesFunction {
        public UploadSpotParameter(IIoTHubDevicesInitializer initializer) : base(initializer) {
        }

        [SuppressMessage("Style", "IDE0060:未使用のパラメーターを削除します", Justification = "<保留中>")]
        public Task<MethodResponse> Run(MethodRequest methodRequest, object userContext) {

            var req = JsonParser.FromObject<UploadSpotParameterRequest>(methodRequest.DataAsJson);
            
            // A missing request or machine ID gives the reply result false.
            if (req == null || req.Machineid == null) {
                var failed = new UploadSpotParameterResponse() { Result = false };
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(failed)));
            }
            // May be null; the check is deferred until after the request has been built.
            var cat5Request = _initializer.GetPrinterModelRequestFunction(req.Machineid);
            var parametersString = _initializer.GetPrinterParameter(req.Machineid)?.GetParameterJsonString() ?? string.Empty; 
            // A missing parameter set yields an empty string, which deserializes to null and so
            // falls back to an empty object.
            var parameters = JsonConvert.DeserializeObject<JObject>(parametersString) ?? new JObject();
            // Local time with its UTC offset, as in the "yyyy-MM-ddTHH:mm:sszzz" pattern.
            var dateTimeString = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            var appVersion = cat5Request?.GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";

            // JObject.Add throws if the stored parameters already contain one of these keys.
            parameters.Add("MachineID", req.Machineid);
            parameters.Add("UploadDateTime", dateTimeString);
            parameters.Add("FormatVersion", appVersion);
            // The parameter body travels as a serialized JSON string inside the request, not as a
            // nested object.
            var cat5RequestJson = new RequestJsonModel {
                Key = RequestJsonModel.REQUEST_KEYS.SERVICE_REQUEST,
                Value = new JObject { 
                    ["type"] = "D2CDiagnosticianRequest", 
                    ["argument"] = new JObject { 
                        ["key"] = (int)CAT5_COMMAND_KEYS.UPLOAD,
                        ["value"] = new JObject { 
                            ["key"] = (int)UPLOAD_KEY.INFOS,
                            ["filetype"] = "spot",
                            ["value"] = new JObject{
                                ["machineid"] = req.Machineid,
                                ["uploaddatetime"] = dateTimeString,
                                ["formatversion"] = appVersion,
                                ["parameterbody"] = JsonConvert.SerializeObject(parameters)
                            },
                        },
                    }, 
                }, 
            };
            // Round-trips through JSON to turn the model into the JObject that the request
            // function takes.
            var interpretingRequest = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(cat5RequestJson));

            if (interpretingRequest == null || cat5Request == null) {
                var failed = new UploadSpotParameterResponse() { Result = false };
                return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(failed)));
            }
            // Called with null as its second argument; the boolean it returns is sent back as the
            // result.
            var result = cat5Request(interpretingRequest, null);
            return Task.FromResult(C2dResponse(JsonConvert.SerializeObject(new UploadSpotParameterResponse() { Result = result })));
        }

        private class UploadSpotParameterRequest {
            [JsonProperty("machineid")]
            public string Machineid { get; set; }
        }

        private class UploadSpotParameterResponse {
            [JsonProperty("result")]
            public bool Result { get; set; } = false;
        }
    }
}
