/*
 * Asks the cloud which binaries exist for a container, what versions they have, and downloads them
 * into a local directory, all through a caller-supplied D2C invoker. Requested names are first
 * filtered by extension for the current OS. Executables and app bundles are requested as ".zip"
 * archives, and the ".zip" suffix is stripped again from version replies so they line up with
 * local names. Every call sends a JObject with "endpoint", "method" and "param" keys. Each call
 * checks that the reply is non-empty, that "result" is true, and that "content" is a JSON string
 * holding a list. The "series" and "default" variants differ only in the endpoint prefix.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Cloud.API
{
    #region public class DllFunctions

    /// <summary>
    /// Dll関連函数集.
    /// </summary>
    public static class DllFunctions
    {
        #region レスポンスが対象しているクラススキーマ

        #region [class]DLLVersionResponse

        /// <summary>
        /// APIが返すバージョン情報のレスポンスのオブジェクト.
        /// </summary>
        [JsonObject(nameof(DLLVersionResponse))]
        public class DLLVersionResponse
        {
            /// <summary>
            /// Maps the lowercase "filename" key of each list item. After the ".zip" strip it holds
            /// the local name, e.g. "tool.exe".
            /// </summary>
            [JsonProperty("filename")]
            public string FileName { get; set; } = string.Empty;

            /// <summary>
            /// Kept as the raw string the server sent. It is not parsed into a Version here.
            /// </summary>
            [JsonProperty("version")]
            public string Version { get; set; } = string.Empty;
        }

        #endregion [class]DLLVersionResponse

        #region [class]DLLBinaryResponse

        /// <summary>
        /// APIが返すバイナリレスポンスのオブジェクト.
        /// </summary>
        [JsonObject(nameof(DLLBinaryResponse))]
        public class DLLBinaryResponse
        {
            /// <summary>
            /// A name ending in ".zip" makes the download methods extract the archive after writing
            /// it.
            /// </summary>
            [JsonProperty("filename")]
            public string FileName { get; set; } = string.Empty;

            /// <summary>
            /// Base64 text that the download methods decode to raw bytes before writing.
            /// </summary>
            [JsonProperty("binary")]
            public string Binary { get; set; } = string.Empty;
        }

        #endregion [class]DLLBinaryResponse

        #endregion レスポンスが対象しているクラススキーマ

        #region バージョンの照会

        /// <summary>
        /// Dllの一覧を取得対象のファイル名の一覧に変換する.
        /// </summary>
        private static HashSet<string> ConvertToFormatedList(HashSet<string> filenames)
        {
            // dll or exe or appの正規表現.
            string dllRegex = @"[a-zA-Z0-9-.]+\.dll$";
            // None of these patterns is anchored at the start, so only the trailing name must use
            // the allowed characters. For example, "sub/a.dll" matches and is added whole.
            string exeRegex = @"[a-zA-Z0-9-.]+\.exe$";
            string appRegex = @"[a-zA-Z0-9-.]+\.app$";
            string dyLibRegex = @"[a-zA-Z0-9-.]+\.dylib$";

            // 登録されているファイル名を取得する.
            HashSet<string> filenamesFormated = new();
            // A name matching none of the OS's patterns is silently dropped. Duplicates collapse
            // because the result is a set.
            foreach (string path in filenames)
            {
                // dllファイルを取得する
                if (Regex.IsMatch(path, dllRegex)) { filenamesFormated.Add(path); }

                // On Windows only .dll and .exe are requested, so .dylib and .app names are
                // dropped. Elsewhere .exe names are dropped.
                if (OperatingSystem.IsWindows())
                {
                    // exeファイルはzipして取得する
                    if (Regex.IsMatch(path, exeRegex)) { filenamesFormated.Add(path + ".zip"); }
                }
                else
                {
                    // On non-Windows, "libx.dylib" is kept as is, while "My.app" becomes
                    // "My.app.zip" because bundles are fetched as archives.
                    if (Regex.IsMatch(path, dyLibRegex)) { filenamesFormated.Add(path); }
                    if (Regex.IsMatch(path, appRegex)) { filenamesFormated.Add(path + ".zip"); }
                }
            }

            return filenamesFormated;
        }

        /// <summary>
        /// Dllのバージョン情報を取得する.
        /// </summary>
        /// <param name="filenames">Dllのファイル名の配列.</param>
        /// <param name="container">コンテナ名.</param>
        /// <returns>バイナリのリスト.</returns>
        public static async Task<List<DLLVersionResponse>> GetSeriesDllVersions(
            HashSet<string> filenames, string container, Func<JObject, Task<JObject>> d2cInvoke)
        {
            // The server receives one comma-separated string, e.g. "a.dll,tool.exe.zip". An empty
            // filtered set still sends a request, with an empty string.
            string joinedFilenames = string.Join(",", ConvertToFormatedList(filenames));
            JObject param = new()
            {
                ["endpoint"] = $"dlls/series/{container}/file/version",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["filenames"] = joinedFilenames,
                },
            };

            // A null invoker produces an empty JObject, which takes the empty-list path below
            // without contacting anything.
            var response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return new List<DLLVersionResponse>();
            }

            // A missing "result" key, a null result, a missing "content" or a null content all end
            // at the empty list at the bottom. Callers cannot tell these cases apart from "no
            // files".
            if (response.ContainsKey("result"))
            {
                bool? result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (!result.Value)
                    {
                        return new List<DLLVersionResponse>();
                    }

                    if (response.ContainsKey("content"))
                    {
                        var content = JsonParser.ToObject<string>(response["content"]);
                        if (content != null)
                        {
                            // "content" arrives as a JSON string and is deserialized here into the
                            // response objects.
                            var versions = JsonParser.DeserializeObject<List<DLLVersionResponse>>(content) ?? new List<DLLVersionResponse>();
                            foreach (var version in versions)
                            {
                                // Strips the archive suffix requested by ConvertToFormatedList, so
                                // "My.app.zip" is reported as "My.app" and matches the caller's
                                // name.
                                if (Regex.IsMatch(version.FileName, @"[a-zA-Z0-9-.]+.zip$"))
                                {
                                    version.FileName = version.FileName.Replace(".zip", "");
                                }
                            }
                            return versions;
                        }
                    }
                }
            }

            return new List<DLLVersionResponse>();
        }

        /// <summary>
        /// Dllのバイナリを取得する.
        /// </summary>
        /// <param name="filenames">Dllのファイル名の配列.</param>
        /// <param name="container">コンテナ名.</param>
        /// <param name="path">Dllを保存するディレクトリへのパス.</param>
        /// <returns>バイナリのリスト.</returns>
        public static async Task<bool> DownloadSeriesDlls(
            HashSet<string> filenames, string container, string path, Func<JObject, Task<JObject>> d2cInvoke)
        {
            // Uses the same name filtering and request shape as the version query, but the
            // "binary" endpoint returns file contents rather than versions.
            string joinedFilenames = string.Join(",", ConvertToFormatedList(filenames));
            JObject param = new()
            {
                ["endpoint"] = $"dlls/series/{container}/file/binary",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["filenames"] = joinedFilenames,
                },
            };

            // The failure paths below return false, while a successful reply returns true after
            // processing every item, even when the list is empty.
            var response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return false;
            }

            if (response.ContainsKey("result"))
            {
                bool? result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (!result.Value)
                    {
                        return false;
                    }

                    if (response.ContainsKey("content"))
                    {
                        var content = JsonParser.ToObject<string>(response["content"]);
                        if (content != null)
                        {
                            var binaries = JsonParser.DeserializeObject<List<DLLBinaryResponse>>(content) ?? new List<DLLBinaryResponse>();
                            foreach (var binary in binaries)
                            {
                                var filePath = Path.Combine(path, binary.FileName);
                                // A malformed base64 string throws here. It is not caught, so
                                // files written for earlier items stay on disk.
                                var file = Convert.FromBase64String(binary.Binary);

                                // 既存のzipファイルは削除してから作る
                                if (Regex.IsMatch(binary.FileName, @"[a-zA-Z0-9-.]+.zip$") && File.Exists(filePath))
                                {
                                    // FileMode.Create below would also truncate an existing file.
                                    // The delete applies only to archives.
                                    File.Delete(filePath);
                                }
                                using (FileStream fs = new(filePath, FileMode.Create, FileAccess.Write))
                                {
                                    // The archive is written in full and closed before extraction,
                                    // which opens it again by path.
                                    fs.Write(file, 0, file.Length);
                                }

                                // zipファイルであれば解凍してフォルダーの中にファイルを同封する
                                if (Regex.IsMatch(binary.FileName, @"[a-zA-Z0-9-.]+.zip$"))
                                {
                                    // もとのフォルダーがあったら中身を削除
                                    var deleteDirectory = Path.Combine(path, binary.FileName.Replace(".zip", ""));
                                    // The old folder, e.g. "My.app" for "My.app.zip", is removed
                                    // recursively first. Files that the new archive no longer
                                    // contains therefore do not linger.
                                    if (Directory.Exists(deleteDirectory)) { Directory.Delete(deleteDirectory, true); }

                                    // Extracts into the target directory itself with overwrite on.
                                    // The folder layout comes from the archive's own entries, and
                                    // the .zip file is left in place afterwards.
                                    ZipFile.ExtractToDirectory(filePath, path, true);
                                }
                            }
                            // True means only that every item was written. It does not confirm
                            // that the requested names were all present in the reply.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Dllのバージョン情報を取得する.
        /// </summary>
        /// <param name="filenames">Dllのファイル名の配列.</param>
        /// <returns>バイナリのリスト.</returns>
        public static async Task<List<DLLVersionResponse>> GetDefaultDllVersions(
            string containerName, HashSet<string> filenames, Func<JObject, Task<JObject>> d2cInvoke)
        {
            // Identical to the series version query except that the endpoint is built under
            // "dlls/default/" with the container name.
            string joinedFilenames = string.Join(",", ConvertToFormatedList(filenames));
            JObject param = new()
            {
                ["endpoint"] = "dlls/default/" + containerName + "/file/version",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["filenames"] = joinedFilenames,
                },
            };

            // Shares the series query's null-invoker fallback and failure paths, each ending in an
            // empty list.
            var response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return new List<DLLVersionResponse>();
            }

            if (response.ContainsKey("result"))
            {
                bool? result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (!result.Value)
                    {
                        return new List<DLLVersionResponse>();
                    }

                    if (response.ContainsKey("content"))
                    {
                        var content = JsonParser.ToObject<string>(response["content"]);
                        if (content != null)
                        {
                            var versions = JsonParser.DeserializeObject<List<DLLVersionResponse>>(content) ?? new List<DLLVersionResponse>();
                            foreach (var version in versions)
                            {
                                // Strips ".zip" for the same reason as the series query, so names
                                // match the local ones.
                                if (Regex.IsMatch(version.FileName, @"[a-zA-Z0-9-.]+.zip$"))
                                {
                                    version.FileName = version.FileName.Replace(".zip", "");
                                }
                            }
                            return versions;
                        }
                    }
                }
            }

            return new List<DLLVersionResponse>();
        }

        /// <summary>
        /// Dllのバイナリを取得する.
        /// </summary>
        /// <param name="filenames">Dllのファイル名の配列.</param>
        /// <param name="path">Dllを保存するディレクトリへのパス.</param>
        /// <returns>バイナリのリスト.</returns>
        public static async Task<bool> DownloadDefaultDlls(string containerName,
            HashSet<string> filenames, string path, Func<JObject, Task<JObject>> d2cInvoke)
        {
            // Mirrors the series download against the "dlls/default/" endpoint. Writing, archive
            // replacement and extraction follow the same steps.
            string joinedFilenames = string.Join(",", ConvertToFormatedList(filenames));
            JObject param = new()
            {
                ["endpoint"] = "dlls/default/" + containerName + "/file/binary",
                ["method"] = "Get",
                ["param"] = new JObject()
                {
                    ["filenames"] = joinedFilenames,
                },
            };

            // A null invoker yields an empty JObject and therefore false.
            var response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return false;
            }

            if (response.ContainsKey("result"))
            {
                bool? result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (!result.Value)
                    {
                        return false;
                    }

                    if (response.ContainsKey("content"))
                    {
                        var content = JsonParser.ToObject<string>(response["content"]);
                        if (content != null)
                        {
                            var binaries = JsonParser.DeserializeObject<List<DLLBinaryResponse>>(content) ?? new List<DLLBinaryResponse>();
                            foreach (var binary in binaries)
                            {
                                var filePath = Path.Combine(path, binary.FileName);
                                // Decoding errors and file-system errors from here on propagate to
                                // the caller.
                                var file = Convert.FromBase64String(binary.Binary);

                                // 既存のzipファイルは削除してから作る
                                if (Regex.IsMatch(binary.FileName, @"[a-zA-Z0-9-.]+.zip$") && File.Exists(filePath))
                                {
                                    File.Delete(filePath);
                                }
                                using (FileStream fs = new(filePath, FileMode.Create, FileAccess.Write))
                                {
                                    fs.Write(file, 0, file.Length);
                                }

                                // zipファイルであれば解凍してフォルダーの中にファイルを同封する
                                if (Regex.IsMatch(binary.FileName, @"[a-zA-Z0-9-.]+.zip$"))
                                {
                                    // もとのフォルダーがあったら中身を削除
                                    var deleteDirectory = Path.Combine(path, binary.FileName.Replace(".zip", ""));
                                    // Clears the folder the archive unpacks to before extraction,
                                    // as in the series download.
                                    if (Directory.Exists(deleteDirectory)) { Directory.Delete(deleteDirectory, true); }

                                    ZipFile.ExtractToDirectory(filePath, path, true);
                                }
                            }
                            // Returned after the loop finishes, whether or not any items were
                            // present.
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Dllリストを取得する
        /// </summary>
        /// <param name="containerName">コンテナ名.</param>
        /// <returns>バイナリのリスト.</returns>
        public static async Task<List<DLLVersionResponse>> GetDefaultDllList(string containerName, Func<JObject, Task<JObject>> d2cInvoke)
        {
            // Sends no filenames. The server decides which files to list for the container, and
            // the items reuse the version response shape.
            JObject param = new()
            {
                ["endpoint"] = "dlls/default/" + containerName + "/file/list",
                ["method"] = "Get",
                ["param"] = new JObject()
            };

            // The empty-list paths below again cover a null invoker, an empty reply, a false or
            // missing result, and missing content.
            var response = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (response == null || !response.HasValues)
            {
                return new List<DLLVersionResponse>();
            }

            if (response.ContainsKey("result"))
            {
                bool? result = JsonParser.ToObject<bool?>(response["result"]);
                if (result != null)
                {
                    if (!result.Value)
                    {
                        return new List<DLLVersionResponse>();
                    }

                    if (response.ContainsKey("content"))
                    {
                        var content = JsonParser.ToObject<string>(response["content"]);
                        if (content != null)
                        {
                            var versions = JsonParser.DeserializeObject<List<DLLVersionResponse>>(content) ?? new List<DLLVersionResponse>();
                            foreach (var version in versions)
                            {
                                // Archive names are reported without ".zip", e.g. "tool.exe.zip"
                                // becomes "tool.exe". Callers passing these names back to the
                                // download methods get the suffix re-added by the extension
                                // filter.
                                if (Regex.IsMatch(version.FileName, @"[a-zA-Z0-9-.]+.zip$"))
                                {
                                    version.FileName = version.FileName.Replace(".zip", "");
                                }
                            }
                            return versions;
                        }
                    }
                }
            }

            return new List<DLLVersionResponse>();
        }

        #endregion バージョンの照会
    }

    #endregion public class DllFunctions
}
