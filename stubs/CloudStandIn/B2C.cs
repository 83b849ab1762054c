// Stand-in for the cloud (not reachable here): the Azure AD B2C token endpoint that MSAL.NET's
// username/password (ROPC) flow and its silent refresh post to, and the bearer tokens it issues,
// which the D2C and notification APIs check. Users come from users.json; issued tokens are kept in
// tokens.json.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CloudStandIn;

public sealed class B2C(Store store, X509Certificate2 certificate)
{
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromHours(1), RefreshLifetime = TimeSpan.FromDays(14);
    private static readonly string[] ReservedScopes = ["openid", "offline_access", "profile"];

    public void Map(WebApplication app)
    {
        app.MapPost("/tfp/{tenant}/{policy}/oauth2/v2.0/token", Token);
        app.MapPost("/{tenant}/{policy}/oauth2/v2.0/token", Token);
    }

    /// <summary>The object ID of a user: the local part of the sign-in name, alphanumerics only, lowercased.</summary>
    public static string ObjectId(string email) =>
        new string(email.Split('@')[0].Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>The user (from users.json) of the request's bearer token, or null when it has none that is valid.</summary>
    public JObject? UserOf(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        string token = header["Bearer ".Length..].Trim();
        string? email = store.Read("tokens.json", state =>
            state["access"]?[token] is JObject entry && (long)entry["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                ? (string?)entry["email"] : null);
        return email == null ? null : FindUser(email);
    }

    private JObject? FindUser(string email) => store.Read("users.json", users => users.Children<JObject>()
        .FirstOrDefault(u => string.Equals((string?)u["email"], email, StringComparison.OrdinalIgnoreCase))?.DeepClone() as JObject);

    private async Task<IResult> Token(string tenant, string policy, HttpRequest request)
    {
        if (!request.HasFormContentType) return OAuthError("invalid_request", "AADB2C90079: The request must be a form post.");
        IFormCollection form = await request.ReadFormAsync();
        string clientId = form["client_id"].ToString();
        if (clientId.Length == 0) return OAuthError("invalid_request", "AADB2C90014: The required field 'client_id' is missing.");
        JObject? user;
        switch (form["grant_type"].ToString())
        {
            case "password":
                user = FindUser(form["username"].ToString());
                if (user == null || (string?)user["password"] != form["password"].ToString())
                {
                    return OAuthError("invalid_grant", "AADB2C90225: The username or password provided in the request are invalid.");
                }
                break;
            case "refresh_token":
                string presented = form["refresh_token"].ToString();
                string? email = store.Read("tokens.json", state =>
                    state["refresh"]?[presented] is JObject entry && (long)entry["exp"]! > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    && (string?)entry["client_id"] == clientId && (string?)entry["policy"] == policy.ToLowerInvariant()
                        ? (string?)entry["email"] : null);
                user = email == null ? null : FindUser(email);
                if (user == null) return OAuthError("invalid_grant", "AADB2C90080: The provided grant has expired. Please re-authenticate and try again.");
                break;
            default:
                return OAuthError("unsupported_grant_type", "AADB2C90086: The supplied grant_type is not supported.");
        }
        return Reply.Json(Issue(user, tenant, policy, clientId, form["scope"].ToString(), request));
    }

    private JObject Issue(JObject user, string tenant, string policy, string clientId, string scope, HttpRequest request)
    {
        // The oid and sub here come from the sign-in name, and the tenant ID from a hash of the
        // tenant name, while Azure AD B2C assigns both as GUIDs of its own.
        string email = (string)user["email"]!, oid = ObjectId(email), tenantId = TenantId(tenant);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        long iat = now.ToUnixTimeSeconds(), exp = now.Add(AccessLifetime).ToUnixTimeSeconds();
        // The access token is a random opaque string that only this stub's tokens.json resolves,
        // while B2C issues access tokens as signed JWTs.
        string access = RandomToken(), refresh = RandomToken();
        store.Update("tokens.json", state =>
        {
            var all = (JObject)state;
            foreach (string kind in new[] { "access", "refresh" })
            {
                var list = all[kind] as JObject ?? new JObject();
                foreach (var old in list.Properties().Where(p => (long)p.Value["exp"]! < iat).ToList()) old.Remove();
                all[kind] = list;
            }
            all["access"]![access] = new JObject { ["email"] = email, ["exp"] = exp };
            all["refresh"]![refresh] = new JObject
            {
                ["email"] = email, ["client_id"] = clientId, ["policy"] = policy.ToLowerInvariant(),
                ["exp"] = now.Add(RefreshLifetime).ToUnixTimeSeconds(),
            };
            return 0;
        });
        var claims = new JObject
        {
            ["iss"] = $"https://{request.Host}/{tenantId}/v2.0/",
            ["sub"] = oid,
            ["aud"] = clientId,
            ["exp"] = exp,
            ["iat"] = iat,
            ["nbf"] = iat,
            ["auth_time"] = iat,
            ["ver"] = "1.0",
            ["oid"] = oid,
            ["name"] = (string?)user["name"] ?? email,
            ["emails"] = new JArray(email),
            ["tfp"] = policy,
        };
        string granted = string.Join(' ', scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(s => !ReservedScopes.Contains(s)));
        return new JObject
        {
            ["token_type"] = "Bearer",
            ["access_token"] = access,
            ["expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["ext_expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["not_before"] = iat,
            ["expires_on"] = exp,
            ["scope"] = granted.Length > 0 ? granted : clientId,
            ["refresh_token"] = refresh,
            ["refresh_token_expires_in"] = (int)RefreshLifetime.TotalSeconds,
            ["id_token"] = SignJwt(claims),
            ["id_token_expires_in"] = (int)AccessLifetime.TotalSeconds,
            ["client_info"] = Base64Url(Encoding.UTF8.GetBytes(new JObject
            {
                ["uid"] = $"{oid}-{policy.ToLowerInvariant()}",
                ["utid"] = tenantId,
            }.ToString(Formatting.None))),
        };
    }

    private string SignJwt(JObject claims)
    {
        var header = new JObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = certificate.Thumbprint };
        string signed = Base64Url(Encoding.UTF8.GetBytes(header.ToString(Formatting.None))) + "."
            + Base64Url(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
        using RSA rsa = certificate.GetRSAPrivateKey()!;
        byte[] signature = rsa.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signed + "." + Base64Url(signature);
    }

    /// <summary>A stable GUID for a tenant name, as B2C has one tenant ID per tenant.</summary>
    private static string TenantId(string tenant) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(tenant.ToLowerInvariant()))).ToString();

    private static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static IResult OAuthError(string error, string description) => Reply.Json(new JObject
    {
        ["error"] = error,
        ["error_description"] = description + $"\r\nCorrelation ID: {Guid.NewGuid()}\r\nTimestamp: {DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z\r\n",
    }, 400);
}
