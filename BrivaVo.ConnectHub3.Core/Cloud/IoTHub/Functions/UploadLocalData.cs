/*
 * An IoT Hub direct-method handler that copies the application's local data folder into a
 * temporary staging folder, zips it, and uploads the zip to an Azure file share. The share is
 * reached through the SAS token given in the request. Run validates the request, stages and zips
 * the data, uploads the zip, and answers with a status code and the generated file name. The
 * staging folder is cleared after a failure or after a confirmed upload.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Azure.Storage.Files.Shares;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.IoTHub.Functions {
    public class UploadLocalData : IoTHubCommonFunction, IIoTHubDevicesFunction {
        /// <summary>
        /// Used as the prefix of each uploaded file name.
        /// </summary>
        private readonly string _pcDeviceID;

        [DllImport("kernel32.dll", EntryPoint = "GetACP")]
        public static extern int GetACP();

        private readonly string _appDataLocalDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        private readonly string _storageAccountName = "examplelogstore";
        private readonly string _storageFileSharePath = "locallogs";

        public UploadLocalData(IIoTHubDevicesInitializer initializer, string pcDeviceID) : base(initializer) {
            _pcDeviceID = pcDeviceID;
        }

        public async Task<MethodResponse> Run(MethodRequest methodRequest, object userContext) {
            var req = JsonParser.FromObject<UploadLocalDataRequest>(methodRequest.DataAsJson);
            // An invalid request gets a reply with a message but no file name, unlike the later
            // failures, which go through CreateResponse.
            if ((req == null) || string.IsNullOrEmpty(req.SASTOKEN)) {
                return C2dResponse(JsonConvert.SerializeObject(new JObject {
                    ["sucesscode"] = (int)RESPONSE_STATUS.FAILURE_CRATE_ZIP,
                    ["message"] = "Failed to create zip file. (Request data is invalid.)"
                }));
            }

            // For example, device "PC01" at Unix second 1000 gives the folder "PC01_1000" and the
            // upload "PC01_1000.zip".
            var fileName = $"{_pcDeviceID}_{DateTimeOffset.Now.ToUnixTimeSeconds()}";

            // ZIP with folder hierarchy (logs -> conditiondata(local), printerparameter(local), etc.)
            var sourceDirPath = Path.Combine(_appDataLocalDir, "BrivaVo Connect");
            // The staging root is shared by all requests; each request copies into its own
            // subfolder named after the file name.
            var destDirPath = Path.Combine(Path.GetTempPath(), "BrivaVo Connect");
            var destPath = Path.Combine(destDirPath, fileName);
            var destZipPath = Path.Combine(destDirPath, fileName + ".zip");
            try {

                if (!Directory.Exists(destPath)) {
                    Directory.CreateDirectory(destPath);
                }
                CopyDirectory(sourceDirPath, destPath);

                if (File.Exists(destZipPath)) {
                    File.Delete(destZipPath);
                }
                // Passing includeBaseDirectory as true puts every entry in the zip under the
                // file-name folder.
                ZipFile.CreateFromDirectory(
                    destPath,
                    destZipPath,
                    CompressionLevel.Optimal,
                    true);

            } catch {
                // A failure while copying or zipping clears the whole staging root, including
                // other requests' subfolders.
                if (Directory.Exists(destDirPath)) {
                    DeleteInDirectory(destDirPath);
                }
                return CreateResponse(RESPONSE_STATUS.FAILURE_CRATE_ZIP, fileName);
            }
            try {
                ShareDirectoryClient client = GetStorageClient(this._storageAccountName, this._storageFileSharePath, req.SASTOKEN);
                ShareFileClient fileClient = client.GetFileClient(fileName + ".zip");
                if (File.Exists(destZipPath)) {
                    using (var stream = new FileStream(destZipPath, FileMode.Open, FileAccess.Read)) {
                        // CreateAsync sets up the share file at the zip's size; UploadAsync then
                        // writes the content.
                        await fileClient.CreateAsync(stream.Length);
                        await fileClient.UploadAsync(stream);
                        // The staging folder is only cleared once the service confirms the file
                        // exists, and after the zip is closed so that it can be deleted.
                        if (await fileClient.ExistsAsync() == true) {
                            stream.Close();
                            if (Directory.Exists(destDirPath)) {
                                DeleteInDirectory(destDirPath);
                            }
                            return CreateResponse(RESPONSE_STATUS.SUCCESS, fileName);
                        }
                    }
                }
                // Reached when the zip is missing or the service does not confirm the file. It
                // answers with the zip-creation code and leaves the staging folder in place.
                return C2dResponse(JsonConvert.SerializeObject(new JObject {
                    ["sucesscode"] = (int)RESPONSE_STATUS.FAILURE_CRATE_ZIP,
                    ["message"] = "Failed to create zip file. (Request data is invalid.)"
                }));
            } catch {

                if (Directory.Exists(destDirPath)) {
                    // Any exception during the upload clears the staging root and reports the
                    // upload-failure code with the file name.
                    DeleteInDirectory(destDirPath);
                }
                return CreateResponse(RESPONSE_STATUS.FAILURE_UPLOAD_ZIP, fileName);
            }
        }

        private MethodResponse CreateResponse(RESPONSE_STATUS statusCode, string fileName) {

            return C2dResponse(JsonConvert.SerializeObject(new UploadLocalDataResponse {
                Sucesscode = (int)statusCode,
                Filename = fileName
            }));
        }

        private ShareDirectoryClient GetStorageClient(string storageAccountName, string storageFileSharePath, string token) {
            var sasTokenUriBuilder = new UriBuilder(Utility.CloudAddress.Resolve("https://" + storageAccountName + ".file.core.windows.net/" + storageFileSharePath));
            if (!string.IsNullOrEmpty(token)) {
                sasTokenUriBuilder.Query = token;
            }
            return new ShareDirectoryClient(sasTokenUriBuilder.Uri);
        }

        /// <summary>
        /// Recursive copy that overwrites existing files. Attributes are copied only for folders
        /// this method creates; Run has already created the top folder, so its attributes are not
        /// copied.
        /// </summary>
        private void CopyDirectory(string sourcePath, string destPath) {

            if (!Directory.Exists(destPath)) {
                Directory.CreateDirectory(destPath);
                File.SetAttributes(destPath, File.GetAttributes(sourcePath));
            }

            // ファイルのコピー
            foreach (string file in Directory.GetFiles(sourcePath)) {
                File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)), true);
            }

            // ディレクトリのコピー（再帰を使う）
            foreach (string dir in Directory.GetDirectories(sourcePath)) {
                CopyDirectory(dir, Path.Combine(destPath, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Deletes the folder's contents but keeps the folder itself. The first error stops the
        /// deletion and can leave some entries behind.
        /// </summary>
        private void DeleteInDirectory(string dirPath) {
            if (!Directory.Exists(dirPath)) {
                return;
            }
            try {
                foreach (var path in Directory.GetFiles(dirPath)) {
                    File.Delete(path);
                }
                foreach (var path in Directory.GetDirectories(dirPath)) {
                    Directory.Delete(path, true);
                }
            } catch {
                // Ignore error & exit (Cannot delete due to insufficient permissions.)
            }
        }

        private class UploadLocalDataRequest {
            [JsonProperty("SASTOKEN")]
            public string SASTOKEN { get; set; }
        }

        /// <summary>
        /// UNINITIALIZE is only the default code of an UploadLocalDataResponse that was never set.
        /// </summary>
        private enum RESPONSE_STATUS {
            UNINITIALIZE = -3,
            FAILURE_UPLOAD_ZIP = -2,
            FAILURE_CRATE_ZIP = -1,
            SUCCESS = 0,
        }

        private class UploadLocalDataResponse {

            [JsonProperty("sucesscode")]
            public int Sucesscode { get; set; } = (int)RESPONSE_STATUS.UNINITIALIZE;

            [JsonProperty("filename")]
            public string Filename { get; set; } = string.Empty;
        }
    }
}
