// Stand-in for the cloud (not reachable here): an Azure Files share for the
// Azure.Storage.Files.Shares SDK (create file, put range, get properties/exists, download, delete,
// create directory), authorised by a SAS token in the query. Files live under fileshare/<path>.

using System.Globalization;
using System.Net;
using System.Security.Cryptography;

namespace CloudStandIn;

public static class FileShareStandIn
{
    private const string ApiVersion = "2025-11-05";

    public static void Map(WebApplication app, Store store)
    {
        string root = store.PathOf("fileshare");
        // The catch-all has the lowest route priority, so every other endpoint is matched first.
        app.MapMethods("/{**path}", ["PUT", "GET", "HEAD", "DELETE"], async (string? path, HttpContext context) =>
        {
            HttpRequest request = context.Request;
            HttpResponse response = context.Response;
            if (!request.Headers.ContainsKey("x-ms-version") && !request.Query.ContainsKey("sig")) return Results.NotFound();
            response.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
            response.Headers["x-ms-version"] = ApiVersion;
            // Only a non-empty sig is required, and the signature, permissions and expiry are
            // never checked, unlike Azure Files, which rejects a bad SAS with 403.
            if (string.IsNullOrEmpty(request.Query["sig"]))
            {
                return Error(context, 403, "AuthenticationFailed", "Server failed to authenticate the request. The query has no signature (sig).");
            }
            string full = Path.GetFullPath(Path.Combine(root, path ?? string.Empty));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return Error(context, 400, "InvalidUri", "The path is not valid.");
            string? comp = request.Query["comp"], restype = request.Query["restype"];

            switch (request.Method)
            {
                case "PUT" when restype == "directory":
                    if (Directory.Exists(full)) return Error(context, 409, "ResourceAlreadyExists", "The specified resource already exists.");
                    // Missing parent folders are made too, whereas Azure Files fails this with
                    // ParentNotFound.
                    Directory.CreateDirectory(full);
                    Stamp(response, new DirectoryInfo(full));
                    return Results.StatusCode(201);

                // Writes larger than 4 MiB are accepted here, whereas Azure Files refuses a Put
                // Range that large.
                case "PUT" when comp == "range":
                    if (!File.Exists(full)) return Error(context, 404, "ResourceNotFound", "The specified resource does not exist.");
                    string range = request.Headers["x-ms-range"].FirstOrDefault() ?? request.Headers.Range.ToString();
                    if (!TryRange(range, out long start, out long end)) return Error(context, 400, "InvalidHeaderValue", "x-ms-range is missing or malformed.");
                    await using (var file = new FileStream(full, FileMode.Open, FileAccess.ReadWrite))
                    {
                        if (end >= file.Length) return Error(context, 416, "InvalidRange", "The range specified is invalid for the current size of the resource.");
                        file.Position = start;
                        byte[] data;
                        if (string.Equals(request.Headers["x-ms-write"], "clear", StringComparison.OrdinalIgnoreCase)) data = new byte[end - start + 1];
                        else
                        {
                            using var body = new MemoryStream();
                            await request.Body.CopyToAsync(body);
                            data = body.ToArray();
                            if (data.Length != end - start + 1) return Error(context, 400, "InvalidHeaderValue", "The body length does not match the range.");
                            response.Headers["Content-MD5"] = Convert.ToBase64String(MD5.HashData(data));
                        }
                        await file.WriteAsync(data);
                    }
                    Stamp(response, new FileInfo(full));
                    response.Headers["x-ms-request-server-encrypted"] = "true";
                    return Results.StatusCode(201);

                case "PUT" when comp == null && restype == null:
                    if (!string.Equals(request.Headers["x-ms-type"], "file", StringComparison.OrdinalIgnoreCase)
                        || !long.TryParse(request.Headers["x-ms-content-length"], out long size) || size < 0)
                    {
                        return Error(context, 400, "MissingRequiredHeader", "x-ms-type: file and x-ms-content-length are required.");
                    }
                    if (Directory.Exists(full)) return Error(context, 409, "ResourceTypeMismatch", "A directory has this name.");
                    string parent = Path.GetDirectoryName(full)!;
                    if (File.Exists(parent)) return Error(context, 404, "ParentNotFound", "The specified parent path does not exist.");
                    // Missing parent directories are created, whereas Azure Files answers a file
                    // under an absent directory with 404 ParentNotFound.
                    Directory.CreateDirectory(parent);
                    await using (var created = new FileStream(full, FileMode.Create, FileAccess.Write)) created.SetLength(size);
                    Stamp(response, new FileInfo(full));
                    response.Headers["x-ms-request-server-encrypted"] = "true";
                    return Results.StatusCode(201);

                case "GET" or "HEAD" when restype == "directory":
                    if (!Directory.Exists(full)) return Error(context, 404, "ResourceNotFound", "The specified resource does not exist.");
                    Stamp(response, new DirectoryInfo(full));
                    return Results.Ok();

                case "GET" or "HEAD" when comp == null:
                    if (!File.Exists(full)) return Error(context, 404, "ResourceNotFound", "The specified resource does not exist.");
                    var info = new FileInfo(full);
                    Stamp(response, info);
                    response.Headers["x-ms-type"] = "File";
                    response.Headers["x-ms-server-encrypted"] = "true";
                    if (request.Method == "HEAD")
                    {
                        response.ContentLength = info.Length;
                        response.ContentType = "application/octet-stream";
                        return Results.Empty;
                    }
                    return Results.File(full, "application/octet-stream", enableRangeProcessing: true);

                case "DELETE" when comp == null && restype == null:
                    if (!File.Exists(full)) return Error(context, 404, "ResourceNotFound", "The specified resource does not exist.");
                    File.Delete(full);
                    return Results.StatusCode(202);

                // Listing, directory delete and property or metadata updates all land here and
                // fail, though Azure Files supports them.
                default:
                    return Error(context, 400, "UnsupportedQueryParameter", "This operation is not supported by the stand-in.");
            }
        });
    }

    /// <summary>"bytes=START-END" (END inclusive).</summary>
    private static bool TryRange(string header, out long start, out long end)
    {
        start = end = -1;
        string[] bounds = header.StartsWith("bytes=", StringComparison.Ordinal) ? header[6..].Split('-') : [];
        return bounds.Length == 2 && long.TryParse(bounds[0], out start) && long.TryParse(bounds[1], out end) && start >= 0 && end >= start;
    }

    /// <summary>ETag, Last-Modified and the SMB properties the SDK reads from every file or directory reply.</summary>
    private static void Stamp(HttpResponse response, FileSystemInfo item)
    {
        item.Refresh();
        DateTime written = item.LastWriteTimeUtc, created = item.CreationTimeUtc;
        response.Headers.ETag = $"\"0x{written.Ticks:X}\"";
        response.Headers.LastModified = written.ToString("R", CultureInfo.InvariantCulture);
        response.Headers["x-ms-file-attributes"] = item is DirectoryInfo ? "Directory" : "Archive";
        response.Headers["x-ms-file-creation-time"] = created.ToString("o", CultureInfo.InvariantCulture);
        response.Headers["x-ms-file-last-write-time"] = written.ToString("o", CultureInfo.InvariantCulture);
        response.Headers["x-ms-file-change-time"] = written.ToString("o", CultureInfo.InvariantCulture);
        // A fixed permission key and parent id 0, where Azure Files reports the item's real ones.
        response.Headers["x-ms-file-permission-key"] = "4066528134148476695*1";
        // string.GetHashCode is randomised per process in .NET, so this id changes after a
        // restart, unlike a file id in Azure Files.
        response.Headers["x-ms-file-id"] = ((ulong)item.FullName.GetHashCode() & 0x7FFFFFFFFFFFFFFF).ToString(CultureInfo.InvariantCulture);
        response.Headers["x-ms-file-parent-id"] = "0";
    }

    private static IResult Error(HttpContext context, int status, string code, string message)
    {
        context.Response.Headers["x-ms-error-code"] = code;
        string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>" + code + "</Code><Message>"
            + WebUtility.HtmlEncode($"{message}\nRequestId:{context.Response.Headers["x-ms-request-id"]}\nTime:{DateTime.UtcNow:o}")
            + "</Message></Error>";
        return context.Request.Method == "HEAD" ? Results.StatusCode(status) : Results.Content(xml, "application/xml", System.Text.Encoding.UTF8, status);
    }
}
