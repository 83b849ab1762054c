// Stand-in for the cloud (not reachable here): one loopback HTTPS server that plays the D2C REST
// API, the notification endpoints, generate_204, the Azure AD B2C token endpoint, an Azure Files
// share, the IoT Hub and the product's web pages, with its state in JSON files in a data folder.
//
// Run: dotnet run --project stubs/CloudStandIn -- <dataFolder> [port, default 5443]
// Clients trust its self-signed certificate through SSL_CERT_FILE=<dataFolder>/ca-bundle.pem.

using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CloudStandIn;
using Newtonsoft.Json.Linq;

if (args.Length < 1 || args.Length > 2 || (args.Length == 2 && !int.TryParse(args[1], out _)))
{
    Console.Error.WriteLine("usage: CloudStandIn <dataFolder> [port]");
    return 2;
}
int port = args.Length == 2 ? int.Parse(args[1]) : 5443;
var store = new Store(args[0]);
Directory.CreateDirectory(store.Folder);
X509Certificate2 certificate = Certificate.LoadOrCreate(store.Folder);
Seed(store);

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Limits.MaxRequestBodySize = 256L * 1024 * 1024;
    // 127.0.0.1, and ::1 where there is IPv6, so that "localhost" URLs work too.
    kestrel.ListenLocalhost(port, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

var tokens = new B2C(store, certificate);
app.MapGet("/generate_204", () => Results.StatusCode(204));
app.MapPost("/api/{**endpoint}", async (string endpoint, HttpRequest request) =>
{
    if (tokens.UserOf(request) is not JObject user) return Reply.Error(401, "A valid bearer token is required.");
    store.Append("notifications.json", new JObject
    {
        ["at"] = Reply.Now(),
        ["host"] = request.Host.Value,
        ["endpoint"] = endpoint,
        ["user"] = user["email"],
        ["body"] = await Reply.Body(request),
    });
    return Results.Ok();
});
tokens.Map(app);
D2C.Map(app, store, tokens);
new IoTHub(store).Map(app);
Pages.Map(app, store);
FileShareStandIn.Map(app, store);

await app.StartAsync();
Console.WriteLine($"CloudStandIn ready on https://127.0.0.1:{port}");
await app.WaitForShutdownAsync();
return 0;

static void Seed(Store store)
{
    store.Seed("users.json", new JArray
    {
        new JObject
        {
            ["email"] = "user@example.com",
            ["password"] = "Passw0rd!",
            ["name"] = "Example Company",
        },
    });
    store.Seed("hub.json", new JObject
    {
        ["latest"] = new JObject
        {
            ["version"] = "3.1.0",
            ["installers"] = new JObject
            {
                ["windows"] = "BrivaVo_Connect_Setup.zip",
                ["maccatalyst"] = "BrivaVoConnectHub-installer.dmg",
            },
        },
        ["sendgrid_key"] = "SG.stand-in-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant(),
    });
    store.Seed("iothub.json", new JObject
    {
        ["registry"] = new JObject { ["keyName"] = "registryReadWrite", ["key"] = "<SharedAccessKey>" },
        ["devices"] = new JObject(),
    });
    // The series folders as DLLManagerInitializer names them: BrivaVo.Common's version, "-maccatalyst" off Windows.
    Version common = typeof(BrivaVo.Common.PrinterModel).Assembly.GetName().Version!;
    string series = $"dlls/series/{common.Major}-{common.Minor}-{common.Build}";
    foreach (string folder in new[] { "dlls/default/defaultdll2", series, series + "-maccatalyst", "downloads", "fileshare" })
    {
        Directory.CreateDirectory(store.PathOf(folder));
    }
    // A small placeholder file for each installer hub.json announces, so that each can be downloaded.
    foreach (string installer in store.Read("hub.json", hub => hub.SelectTokens("latest.installers.*").Select(name => (string?)name).OfType<string>().ToList()))
    {
        if (!File.Exists(store.PathOf("downloads", installer))) File.WriteAllText(store.PathOf("downloads", installer), $"Connect Hub installer {installer} (stand-in placeholder)\n");
    }
}

static class Certificate
{
    /// <summary>
    /// Loads cert.pem/key.pem, or makes a self-signed RSA certificate for 127.0.0.1 and localhost
    /// (a CA, so it can be trusted as a root), and rewrites ca-bundle.pem = system CAs + this one.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string folder)
    {
        string certPath = Path.Combine(folder, "cert.pem"), keyPath = Path.Combine(folder, "key.pem");
        if (!File.Exists(certPath) || !File.Exists(keyPath)
            || X509Certificate2.CreateFromPemFile(certPath, keyPath).NotAfter < DateTime.Now.AddDays(1))
        {
            using RSA rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=CloudStandIn", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-5), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(certPath, created.ExportCertificatePem() + "\n");
            File.WriteAllText(keyPath, rsa.ExportPkcs8PrivateKeyPem() + "\n");
        }
        const string systemBundle = "/etc/ssl/certs/ca-certificates.crt";
        string system = File.Exists(systemBundle) ? File.ReadAllText(systemBundle).TrimEnd() + "\n" : string.Empty;
        File.WriteAllText(Path.Combine(folder, "ca-bundle.pem"), system + File.ReadAllText(certPath));
        return X509Certificate2.CreateFromPemFile(certPath, keyPath);
    }
}
