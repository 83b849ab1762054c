// Stand-in for the cloud (not reachable here): the state kept in JSON files in the data folder,
// read and written under one lock so that it survives restarts, plus small reply helpers.

using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn;

public sealed class Store(string folder)
{
    private readonly object _gate = new();

    public string Folder { get; } = Path.GetFullPath(folder);

    public string PathOf(params string[] parts) => Path.Combine([Folder, .. parts]);

    /// <summary>Runs <paramref name="action"/> on the file's JSON (<paramref name="empty"/>, or a new JObject, when missing) and writes it back.</summary>
    public T Update<T>(string file, Func<JToken, T> action, JToken? empty = null) => Access(file, action, true, empty);

    public T Read<T>(string file, Func<JToken, T> action) => Access(file, action, false, null);

    private T Access<T>(string file, Func<JToken, T> action, bool write, JToken? empty)
    {
        lock (_gate)
        {
            string path = PathOf(file);
            JToken state = File.Exists(path) ? JToken.Parse(File.ReadAllText(path)) : empty ?? new JObject();
            T result = action(state);
            if (write)
            {
                string temp = path + ".tmp";
                File.WriteAllText(temp, state.ToString(Formatting.Indented));
                File.Move(temp, path, overwrite: true);
            }
            return result;
        }
    }

    /// <summary>Writes a file only if it does not exist yet.</summary>
    public void Seed(string file, JToken content)
    {
        lock (_gate)
        {
            if (!File.Exists(PathOf(file))) File.WriteAllText(PathOf(file), content.ToString(Formatting.Indented));
        }
    }

    /// <summary>Appends an entry to a file holding a JSON array.</summary>
    public void Append(string file, JObject entry) => Update(file, state =>
    {
        if (state is JArray list) list.Add(entry);
        else throw new InvalidDataException($"{file} must hold a JSON array.");
        return 0;
    }, new JArray());
}

public static class Reply
{
    public static IResult Json(JToken body, int status = 200) =>
        Results.Content(body.ToString(Formatting.None), "application/json", Encoding.UTF8, status);

    public static IResult Error(int status, string message) => Json(new JObject { ["error"] = message }, status);

    public static async Task<JObject> Body(HttpRequest request)
    {
        string text = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(text)) return new JObject();
        try { return JToken.Parse(text) as JObject ?? new JObject(); }
        catch (JsonReaderException) { throw new BadHttpRequestException("The body is not JSON."); }
    }

    public static string Now() => DateTimeOffset.UtcNow.ToString("o");
}
