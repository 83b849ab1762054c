// Stand-in for the cloud (not reachable here): the device-to-cloud (D2C) REST API under
// /d2c-hub/prod/, its callers' answers read from the hub's Cloud/API code.
// Every call needs a bearer token from the B2C stand-in. A user's subscription is the unpaid plan
// unless PUT /billing/users/{email}/plan, a test's own call, gave the user one. Machines and their
// nicknames are kept in machines.json, sign-in and registration logs in registration_logs.json,
// plug-in DLLs in dlls/default/<container>/ and dlls/series/<series>/, installers in downloads/.

using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace CloudStandIn;

public static class D2C
{
    public static void Map(WebApplication app, Store store, B2C tokens)
    {
        RouteGroupBuilder api = app.MapGroup("/d2c-hub/prod");
        api.AddEndpointFilter(async (context, next) =>
        {
            if (tokens.UserOf(context.HttpContext.Request) is not JObject user) return Reply.Error(401, "A valid bearer token is required.");
            context.HttpContext.Items["user"] = user;
            return await next(context);
        });
        MapRoutes(api, store);
        // Billing: a user has a paid plan only when a test's own call gave it one (a plan object),
        // and loses it with {}.
        app.MapPut("/billing/users/{email}/plan", async (string email, HttpRequest request) =>
        {
            JObject plan = await Reply.Body(request);
            return store.Update("users.json", users =>
            {
                if (users.Children<JObject>().FirstOrDefault(u => string.Equals((string?)u["email"], email, StringComparison.OrdinalIgnoreCase)) is not JObject user) return Reply.Error(404, "No such user.");
                if (plan.HasValues) user["plan"] = plan;
                else user.Remove("plan");
                return Reply.Json(Plan(user));
            });
        });
        app.MapGet("/downloads/{file}", (string file) =>
            SafeName(file) && File.Exists(store.PathOf("downloads", file))
                ? Results.File(store.PathOf("downloads", file), "application/octet-stream", file)
                : Results.NotFound());
    }

    private static JObject User(HttpContext context) => (JObject)context.Items["user"]!;

    // A user's plan: the unpaid one unless billing gave the user a paid plan.
    private static JToken Plan(JObject user) => user["plan"] ?? new JObject
    {
        ["plan"] = "default",
        ["n_max_shared_user"] = 0,
        ["n_max_vw6_backup_setting"] = 0,
        ["n_max_vw6_backup_job"] = 0,
        ["b_display_report"] = false,
        ["b_media_inventory_management"] = false,
    };

    private static string Company(HttpContext context) => B2C.ObjectId((string)User(context)["email"]!);

    private static void MapRoutes(RouteGroupBuilder api, Store store)
    {
        api.MapGet("me/subscription-plan", (HttpContext c) => Reply.Json(Plan(User(c))));
        api.MapGet("me/subscription/product", (HttpContext c) => Reply.Json(Plan(User(c))));

        api.MapPut("connecthub/registration_logs", async (HttpContext c) =>
        {
            var entry = new JObject
            {
                ["at"] = Reply.Now(),
                ["email"] = User(c)["email"],
                ["company"] = Company(c),
                ["log"] = await Reply.Body(c.Request),
            };
            store.Append("registration_logs.json", entry);
            return Reply.Json(entry);
        });

        api.MapGet("connecthubs/versions/latest", (string? platform, HttpContext c) =>
        {
            JObject? latest = store.Read("hub.json", hub => hub["latest"]?.DeepClone() as JObject);
            string? installer = (string?)latest?["installers"]?[platform ?? string.Empty];
            if (latest == null || installer == null) return Reply.Error(404, $"No installer for platform '{platform}'.");
            return Reply.Json(new JObject
            {
                ["version"] = latest["version"],
                ["url"] = $"{c.Request.Scheme}://{c.Request.Host}/downloads/{Uri.EscapeDataString(installer)}",
            });
        });

        api.MapGet("sendgrid/apikey", () => Reply.Json(new JObject { ["key"] = store.Read("hub.json", hub => (string?)hub["sendgrid_key"]) }));

        api.MapPut("printers/machines/{id}", async (string id, HttpContext c) =>
        {
            JObject body = await Reply.Body(c.Request);
            string company = Company(c);
            return store.Update("machines.json", machines =>
            {
                var machine = machines[id] as JObject ?? new JObject { ["nickname"] = string.Empty };
                string? owner = (string?)machine["company"];
                if (!string.IsNullOrEmpty(owner) && owner != company) return Reply.Error(409, "The machine is registered to another company.");
                machine["machinetype"] = body["machinetype"] ?? machine["machinetype"];
                machine["company"] = company;
                machine["registered_by"] = User(c)["email"];
                machine["registered_at"] = Reply.Now();
                machines[id] = machine;
                return Reply.Json(new JObject { ["machineid"] = id, ["status"] = 1 });
            });
        });

        // status: 0 not registered (unknown or revoked), 1 registered to the caller's company, 2 to another one.
        api.MapGet("printers/machines/{id}", (string id, HttpContext c) => Reply.Json(new JObject
        {
            ["status"] = store.Read("machines.json", machines => (string?)machines[id]?["company"]) switch
            {
                null or "" => 0,
                string owner when owner == Company(c) => 1,
                _ => 2,
            },
        }));

        api.MapPut("printers/machines/{id}/revoke", (string id, HttpContext c) => store.Update("machines.json", machines =>
        {
            if (machines[id] is not JObject machine || string.IsNullOrEmpty((string?)machine["company"])) return Reply.Error(404, "The machine is not registered.");
            if ((string?)machine["company"] != Company(c)) return Reply.Error(403, "The machine is registered to another company.");
            machine["company"] = string.Empty;
            machine["revoked_at"] = Reply.Now();
            return Reply.Json(new JObject { ["machineid"] = id, ["status"] = 0 });
        }));

        api.MapGet("printers/machine/nickname", (string? machineid, HttpContext c) =>
        {
            var ids = (machineid ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return Reply.Json(store.Read("machines.json", machines => new JArray(ids
                .Where(id => (string?)machines[id]?["company"] == Company(c))
                .Select(id => new JObject { ["machineid"] = id, ["nickname"] = machines[id]!["nickname"] ?? string.Empty }))));
        });

        api.MapGet("dlls/default/{container}/file/list", (string container) =>
            Files(store, "default", container, names: null, binary: false));
        foreach (string kind in new[] { "default", "series" })
        {
            api.MapGet($"dlls/{kind}/{{container}}/file/version", (string container, string? filenames) =>
                Files(store, kind, container, filenames ?? string.Empty, binary: false));
            api.MapGet($"dlls/{kind}/{{container}}/file/binary", (string container, string? filenames) =>
                Files(store, kind, container, filenames ?? string.Empty, binary: true));
        }
    }

    /// <summary>
    /// [{filename, version}] or [{filename, binary (base64)}] for the named files of a DLL folder
    /// (all of them when names is null); names not in the folder are left out.
    /// </summary>
    private static IResult Files(Store store, string kind, string container, string? names, bool binary)
    {
        string folder = store.PathOf("dlls", kind, container);
        if (!SafeName(container) || !Directory.Exists(folder)) return Reply.Error(404, $"No {kind} container '{container}'.");
        IEnumerable<string> files = names == null
            ? Directory.GetFiles(folder).Select(Path.GetFileName).OfType<string>().Order()
            : names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct()
                .Where(name => SafeName(name) && File.Exists(Path.Combine(folder, name)));
        return Reply.Json(new JArray(files.Select(name =>
        {
            string path = Path.Combine(folder, name);
            return binary
                ? new JObject { ["filename"] = name, ["binary"] = Convert.ToBase64String(File.ReadAllBytes(path)) }
                : new JObject { ["filename"] = name, ["version"] = Version(path) };
        })));
    }

    private static string Version(string path)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            return System.Version.TryParse(info.FileVersion, out var version) ? version.ToString() : "0.0.0.0";
        }
        catch (Exception)
        {
            return "0.0.0.0";
        }
    }

    private static bool SafeName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(['/', '\\']) < 0 && Path.GetFileName(name) == name;
}
