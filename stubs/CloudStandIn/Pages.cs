// Stand-in for the cloud (not reachable here): the product's web pages the app opens in the
// browser. What's New is read from whatsnew.html in the data folder at each request, so a test or
// a person can change it (the app remembers a hash of the page it last showed).

using System.Net;

namespace CloudStandIn;

public static class Pages
{
    public static void Map(WebApplication app, Store store)
    {
        string whatsNew = store.PathOf("whatsnew.html");
        if (!File.Exists(whatsNew))
        {
            File.WriteAllText(whatsNew, Page("What's New", "<h2>Connect Hub 3.1.0</h2>\n<ul><li>Settings screens</li><li>Software update</li></ul>"));
        }
        app.MapGet("/whatsnew", () => Results.Content(File.ReadAllText(whatsNew), "text/html; charset=utf-8"));
        app.MapGet("/licenses", () => Results.Content(Page("Licenses", "<p>Connect Hub uses open-source software under these licenses: .NET MAUI (MIT), CommunityToolkit.Mvvm (MIT), Newtonsoft.Json (MIT), NLog (BSD-3-Clause).</p>"), "text/html; charset=utf-8"));
        app.MapGet("/policy", () => Results.Content(Page("Privacy Policy", "<p>Connect Hub sends the cloud your account, your printers' identities and the data you ask it to upload.</p>"), "text/html; charset=utf-8"));
        app.MapGet("/help", () => Results.Content(Page("Help", "<p>Register a printer from the main page; open its settings to check, connect or remove it.</p>"), "text/html; charset=utf-8"));
        app.MapGet("/drivers/sv-300", () => Results.Content(Page("SV-300 Printer Driver", "<p>Install this driver to connect an SV-300 printer by USB, then register it by its driver.</p>"), "text/html; charset=utf-8"));
    }

    private static string Page(string title, string body) =>
        $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head>\n<body><h1>{WebUtility.HtmlEncode(title)}</h1>\n{body}\n</body></html>\n";
}
