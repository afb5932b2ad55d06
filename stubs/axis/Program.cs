// Stand-in for the Axis / OAuth sign-in service, for local runs and tests only. It is NOT the real service:
// it accepts any org, signs with throw-away keys made at each start, and approves every device login at once.
//
//   dotnet run --project stubs/axis -- --dir <folder> [--https-port 8443] [--proxy-port 3128]
//
// At start it makes a CA, a server certificate for *.ixtator{,-qa,-dev}.com, the bare names, localhost and
// 127.0.0.1, and an RS256 signing key. It writes <dir>/ca.pem, <dir>/token.txt (stage dev, 24 h) and lastly
// <dir>/ready once both listeners are up (ready is removed again on shutdown). Listeners, both on 127.0.0.1 only:
//   * HTTPS (Kestrel) on --https-port with the server certificate;
//   * a tiny CONNECT proxy on --proxy-port that sends every "CONNECT <host>:443" to the HTTPS port.
// Clients use: HTTPS_PROXY=http://127.0.0.1:3128 NO_PROXY=localhost,127.0.0.1 SSL_CERT_FILE=<dir>/ca.pem
//              SNXD_ACCESS_TOKEN=$(cat <dir>/token.txt)
// Issuer and URLs are built from the request Host header ({E} = https://{host}/), so one instance serves all stages.
//
// Routes:
//   GET  /orglookup/?slug=..|clientId=..|orgId=..    {"orgId","slug","loginId","wellKnown"}
//   GET  /.well-known/openid-configuration          {"issuer":"{E}","jwks_uri",...}
//   GET  /.well-known/jwks.json                      one RSA key, kid "stub-1", alg RS256
//   POST /oauth/device/code                          RFC 8628 device authorization (form client_id, scope, audience)
//   POST /oauth/token                                grant_type=client_credentials (any client_id, client_secret
//                                                    must be "stub-secret", else 401 invalid_client) or
//                                                    grant_type=urn:ietf:params:oauth:grant-type:device_code
//                                                    (first poll: 400 authorization_pending, then the token)
//   GET  /_stub/token?scope=&exp=&iss=&aud=&key=other   TEST HELPER, not part of the real service: mints a token.
//        exp = lifetime in seconds from now (may be negative; default 86400); aud = the endpoint claim
//        (default {E}); iss defaults to aud; scope defaults to the token.txt scope; key=other signs with a
//        second key that is NOT in the JWKS (same kid, so verification fails with "Invalid signature").
//   GET  /entitlement/publish?method=head|get|put|delete|list&url=s3://<bucket>/<key>[&md5=<b64>]
//        needs "Authorization: Bearer <token signed by this stand-in>"; answers {"url"} with a presigned URL
//        (15 min, HMAC with a key made at start) that this stand-in serves itself:
//   HEAD|GET|PUT|DELETE /s3/<bucket>/<key>?method=..&expires=..&md5=..&signature=..   objects stored in
//        <dir>/s3/<bucket>/<key>; GET honours Range; PUT checks the signed Content-MD5; method=list is a GET
//        that answers an S3 ListBucketResult (XML) of the keys under <key> as the prefix, 1000 keys a page: a
//        truncated page gives a NextContinuationToken, which &continuation-token=<token> takes for the next page.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

const string Kid = "stub-1", OrgId = "org_stub", LoginId = "stub-login-client", Secret = "stub-secret";
const string DevEndpoint = "https://axis.ixtator-dev.com/";
const string DevScope = "axis/dev execute:signer-console execute:dmg-console execute:builder-console";
const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";
const long Day = 86400;
string[] hosts = ["*.ixtator.com", "*.ixtator-qa.com", "*.ixtator-dev.com", "ixtator.com", "ixtator-qa.com", "ixtator-dev.com", "localhost"];

// ---- command line ----
string dir = "";
int httpsPort = 8443, proxyPort = 3128;
for (int i = 0; i < args.Length; i++)
{
    string[] kv = args[i].Split('=', 2);
    string Next() => kv.Length > 1 ? kv[1] : i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{kv[0]} needs a value");
    switch (kv[0])
    {
        case "--dir": dir = Next(); break;
        case "--https-port": httpsPort = int.Parse(Next()); break;
        case "--proxy-port": proxyPort = int.Parse(Next()); break;
        default:
            Console.Error.WriteLine($"unknown argument: {args[i]}\nusage: --dir <folder> [--https-port N] [--proxy-port N]");
            return 2;
    }
}
if (dir == "")
{
    Console.Error.WriteLine("usage: --dir <folder> [--https-port N] [--proxy-port N]");
    return 2;
}
dir = Path.GetFullPath(dir);
Directory.CreateDirectory(dir);
string readyFile = Path.Combine(dir, "ready");
File.Delete(readyFile);

// ---- keys and certificates (new at every start) ----
var now = DateTimeOffset.UtcNow;
using var caKey = RSA.Create(2048);
var caReq = new CertificateRequest("CN=Axis Stub CA (local tests only)", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
caReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
caReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
caReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caReq.PublicKey, false));
using var ca = caReq.CreateSelfSigned(now.AddHours(-1), now.AddDays(30));

using var serverKey = RSA.Create(2048);
var serverReq = new CertificateRequest("CN=axis stub", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var san = new SubjectAlternativeNameBuilder();
foreach (var h in hosts) san.AddDnsName(h);
san.AddIpAddress(IPAddress.Loopback); // so tests may also call https://127.0.0.1:<https-port>/ directly
serverReq.CertificateExtensions.Add(san.Build());
serverReq.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
serverReq.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
serverReq.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
serverReq.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
serverReq.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(serverReq.PublicKey, false));
byte[] serial = RandomNumberGenerator.GetBytes(12);
serial[0] = (byte)((serial[0] & 0x7F) | 0x40);
using var signedServer = serverReq.Create(ca, now.AddHours(-1), now.AddDays(29), serial);
using var serverWithKey = signedServer.CopyWithPrivateKey(serverKey);
var serverCert = X509CertificateLoader.LoadPkcs12(serverWithKey.Export(X509ContentType.Pfx), null);

var signKey = RSA.Create(2048);  // published in the JWKS
var otherKey = RSA.Create(2048); // NOT published; only for /_stub/token?key=other

File.WriteAllText(Path.Combine(dir, "ca.pem"), ca.ExportCertificatePem() + "\n");
File.WriteAllText(Path.Combine(dir, "token.txt"), Mint(signKey, DevEndpoint, DevEndpoint, "stub|user", DevScope, Day, null));

// ---- web app ----
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(5));
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, httpsPort, l => l.UseHttps(serverCert)));
var app = builder.Build();
var devices = new ConcurrentDictionary<string, DeviceLogin>();

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{ctx.Request.Method} https://{ctx.Request.Host}{ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

app.MapGet("/orglookup/", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    if (!q.ContainsKey("slug") && !q.ContainsKey("clientId") && !q.ContainsKey("orgId")) return Error(400, "invalid_request");
    string slug = q["slug"].ToString(), orgId = q["orgId"].ToString();
    return Results.Json(new
    {
        orgId = orgId == "" ? OrgId : orgId,
        slug = slug == "" ? "stub" : slug,
        loginId = LoginId,
        wellKnown = E(ctx) + ".well-known/openid-configuration",
    });
});

app.MapGet("/.well-known/openid-configuration", (HttpContext ctx) =>
{
    string e = E(ctx);
    return Results.Json(new
    {
        issuer = e,
        jwks_uri = e + ".well-known/jwks.json",
        token_endpoint = e + "oauth/token",
        device_authorization_endpoint = e + "oauth/device/code",
        grant_types_supported = new[] { "client_credentials", DeviceGrant },
        id_token_signing_alg_values_supported = new[] { "RS256" },
    });
});

app.MapGet("/.well-known/jwks.json", () =>
{
    var p = signKey.ExportParameters(false);
    return Results.Json(new { keys = new[] { new { kty = "RSA", alg = "RS256", use = "sig", kid = Kid, n = B64(p.Modulus!), e = B64(p.Exponent!) } } });
});

app.MapPost("/oauth/device/code", async (HttpContext ctx) =>
{
    if (!ctx.Request.HasFormContentType) return Error(400, "invalid_request");
    var f = await ctx.Request.ReadFormAsync();
    string e = E(ctx), clientId = f["client_id"].ToString(), audience = f["audience"].ToString();
    if (clientId == "") return Error(401, "invalid_client");
    string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    string user = $"{RandomNumberGenerator.GetHexString(4)}-{RandomNumberGenerator.GetHexString(4)}";
    devices[code] = new DeviceLogin(clientId, f["scope"].ToString(), audience == "" ? e : audience);
    return Results.Json(new
    {
        device_code = code,
        user_code = user,
        verification_uri = e + "activate",
        verification_uri_complete = $"{e}activate?user_code={user}",
        expires_in = 600,
        interval = 1,
    });
});

app.MapPost("/oauth/token", async (HttpContext ctx) =>
{
    if (!ctx.Request.HasFormContentType) return Error(400, "invalid_request");
    var f = await ctx.Request.ReadFormAsync();
    string e = E(ctx), clientId = f["client_id"].ToString(), scope = f["scope"].ToString(), audience = f["audience"].ToString();
    switch (f["grant_type"].ToString())
    {
        case "client_credentials":
            if (clientId == "" || f["client_secret"].ToString() != Secret) return Error(401, "invalid_client");
            return TokenResult(Mint(signKey, e, audience == "" ? e : audience, clientId + "@clients", scope, Day, clientId), scope);
        case DeviceGrant:
            string code = f["device_code"].ToString();
            // Device codes never expire here, even though expires_in says 600 seconds; an RFC 8628
            // server answers expired_token after that time.
            if (!devices.TryGetValue(code, out var d) || (clientId != "" && clientId != d.ClientId)) return Error(400, "invalid_grant");
            if (Interlocked.Increment(ref d.Polls) == 1) return Error(400, "authorization_pending");
            devices.TryRemove(code, out _);
            return TokenResult(Mint(signKey, e, d.Audience, "stub|user", d.Scope, Day, null), d.Scope);
        default:
            return Error(400, "unsupported_grant_type");
    }
});

// velrerix+s3 entitlements (see top comment).
string s3Root = Path.Combine(dir, "s3");
byte[] urlKey = RandomNumberGenerator.GetBytes(32);
string[] publishMethods = ["head", "get", "put", "delete", "list"];

app.MapGet("/entitlement/publish", (HttpContext ctx) =>
{
    if (!Bearer(ctx)) return Error(401, "invalid_token");
    var q = ctx.Request.Query;
    string method = q["method"].ToString(), md5 = q["md5"].ToString();
    if (!publishMethods.Contains(method) || !Uri.TryCreate(q["url"].ToString(), UriKind.Absolute, out var s3) || s3.Scheme != "s3" || s3.Host == "")
        return Error(400, "invalid_request");
    string path = s3.Host + Uri.UnescapeDataString(s3.AbsolutePath);
    long expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 900;
    return Results.Json(new
    {
        url = $"{E(ctx)}s3/{s3.Host}{s3.AbsolutePath}?method={method}&expires={expires}&md5={Uri.EscapeDataString(md5)}&signature={SignUrl(method, path, expires, md5)}",
    });
});

app.MapMethods("/s3/{**path}", ["GET", "HEAD", "PUT", "DELETE"], async (HttpContext ctx, string path) =>
{
    var q = ctx.Request.Query;
    string method = q["method"].ToString(), md5 = q["md5"].ToString();
    if (ctx.Request.Method != (method == "list" ? "GET" : method.ToUpperInvariant()) || !long.TryParse(q["expires"], out long expires)
        || expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || q["signature"] != SignUrl(method, path, expires, md5))
        return Error(403, "AccessDenied");
    string file = Path.GetFullPath(Path.Combine(s3Root, path));
    if (!file.StartsWith(s3Root + Path.DirectorySeparatorChar)) return Error(400, "InvalidURI");
    switch (method)
    {
        case "list":
            string bucket = path.Split('/')[0], prefix = path[bucket.Length..].TrimStart('/'), after = q["continuation-token"].ToString();
            var bucketDir = new DirectoryInfo(Path.Combine(s3Root, bucket));
            var items = (bucketDir.Exists ? bucketDir.EnumerateFiles("*", SearchOption.AllDirectories) : [])
                .Select(f => (Key: Path.GetRelativePath(bucketDir.FullName, f.FullName).Replace('\\', '/'), File: f))
                .Where(i => i.Key.StartsWith(prefix, StringComparison.Ordinal) && string.CompareOrdinal(i.Key, after) > 0).OrderBy(i => i.Key, StringComparer.Ordinal).ToList();
            // pages of at most 1000 keys, as S3 answers; the last key of a page is the token for the next
            bool truncated = items.Count > 1000;
            items = items.Take(1000).ToList();
            XNamespace ns = "http://s3.amazonaws.com/doc/2006-03-01/";
            var xml = new XElement(ns + "ListBucketResult", new XElement(ns + "Name", bucket), new XElement(ns + "Prefix", prefix),
                new XElement(ns + "KeyCount", items.Count), new XElement(ns + "IsTruncated", truncated ? "true" : "false"),
                truncated ? new XElement(ns + "NextContinuationToken", items[^1].Key) : null,
                items.Select(i => new XElement(ns + "Contents", new XElement(ns + "Key", i.Key),
                    new XElement(ns + "LastModified", i.File.LastWriteTimeUtc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")), new XElement(ns + "Size", i.File.Length))));
            return Results.Text(xml.ToString(), "application/xml");
        case "head":
        case "get":
            // Errors come back here as JSON {"error": code}, whereas S3 answers with an XML Error
            // body.
            if (!File.Exists(file)) return Error(404, "NoSuchKey");
            return Results.File(file, "application/octet-stream", lastModified: File.GetLastWriteTimeUtc(file), enableRangeProcessing: true);
        case "put":
            using (var body = new MemoryStream())
            {
                await ctx.Request.Body.CopyToAsync(body);
                if (md5 != "" && Convert.ToBase64String(MD5.HashData(body.ToArray())) != md5) return Error(400, "BadDigest");
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllBytesAsync(file, body.ToArray());
            }
            return Results.Ok();
        default:
            File.Delete(file);
            return Results.NoContent();
    }
});

// Test helper only (see top comment).
app.MapGet("/_stub/token", (HttpContext ctx) =>
{
    var q = ctx.Request.Query;
    string aud = q.ContainsKey("aud") ? q["aud"].ToString() : E(ctx);
    string iss = q.ContainsKey("iss") ? q["iss"].ToString() : aud;
    string scope = q.ContainsKey("scope") ? q["scope"].ToString() : DevScope;
    long exp = Day;
    if (q.ContainsKey("exp") && !long.TryParse(q["exp"], out exp)) return Error(400, "invalid_request");
    var key = q["key"] == "other" ? otherKey : signKey;
    return Results.Text(Mint(key, iss, aud, "stub|test", scope, exp, null), "text/plain");
});

// ---- listeners: Kestrel (HTTPS) and the CONNECT proxy ----
var stopping = app.Lifetime.ApplicationStopping;
var proxy = new TcpListener(IPAddress.Loopback, proxyPort);
try
{
    proxy.Start();
    await app.StartAsync();
}
catch (Exception ex) when (ex is SocketException or IOException)
{
    Console.Error.WriteLine($"axis stub: cannot listen on 127.0.0.1:{httpsPort}/{proxyPort}: {ex.Message}");
    return 1;
}
stopping.Register(proxy.Stop);
_ = Task.Run(async () =>
{
    while (!stopping.IsCancellationRequested)
    {
        TcpClient client;
        try { client = await proxy.AcceptTcpClientAsync(stopping); }
        catch { break; }
        _ = Task.Run(() => Tunnel(client));
    }
});

File.WriteAllText(readyFile, $"https={httpsPort} proxy={proxyPort}\n");
Console.WriteLine($"axis stub: https 127.0.0.1:{httpsPort}, proxy 127.0.0.1:{proxyPort}, dir {dir}");
await app.WaitForShutdownAsync();
File.Delete(readyFile);
return 0;

async Task Tunnel(TcpClient client)
{
    using var c = client;
    using var upstream = new TcpClient();
    try
    {
        var cs = client.GetStream();
        var buf = new byte[16384];
        int n = 0, end;
        while ((end = buf.AsSpan(0, n).IndexOf("\r\n\r\n"u8)) < 0)
        {
            int r = n < buf.Length ? await cs.ReadAsync(buf.AsMemory(n), stopping) : 0;
            if (r == 0) return;
            n += r;
        }
        var first = Encoding.ASCII.GetString(buf, 0, end).Split("\r\n")[0].Split(' ');
        if (first.Length < 3 || first[0] != "CONNECT" || !first[1].EndsWith(":443"))
        {
            await cs.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), stopping);
            return;
        }
        await upstream.ConnectAsync(IPAddress.Loopback, httpsPort, stopping);
        var us = upstream.GetStream();
        await cs.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray(), stopping);
        if (n > end + 4) await us.WriteAsync(buf.AsMemory(end + 4, n - end - 4), stopping);
        await Task.WhenAny(cs.CopyToAsync(us, stopping), us.CopyToAsync(cs, stopping));
    }
    catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
}

string SignUrl(string method, string path, long expires, string md5) =>
    Convert.ToHexString(HMACSHA256.HashData(urlKey, Encoding.UTF8.GetBytes($"{method}\n{path}\n{expires}\n{md5}")));

// A bearer token signed by this stand-in's published key and not expired.
bool Bearer(HttpContext ctx)
{
    string auth = ctx.Request.Headers.Authorization.ToString();
    string[] p = auth.StartsWith("Bearer ") ? auth[7..].Split('.') : [];
    if (p.Length != 3 || !signKey.VerifyData(Encoding.ASCII.GetBytes(p[0] + "." + p[1]), FromB64(p[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        return false;
    return JsonDocument.Parse(FromB64(p[1])).RootElement.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

static byte[] FromB64(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

static string E(HttpContext ctx) => $"https://{ctx.Request.Host.Value}/";

static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

static IResult TokenResult(string token, string scope) =>
    Results.Json(new { access_token = token, token_type = "Bearer", expires_in = Day, scope });

static string Mint(RSA key, string iss, string endpoint, string sub, string scope, long lifetime, string? clientId)
{
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var payload = new Dictionary<string, object>
    {
        ["iss"] = iss, ["sub"] = sub, ["iat"] = now, ["exp"] = now + lifetime,
        ["org_id"] = OrgId, ["https://ixtator.com/aud"] = endpoint, ["scope"] = scope,
    };
    if (clientId != null)
    {
        payload["client_id"] = clientId;
        payload["https://ixtator.com/client_credentials"] = true;
    }
    var header = new Dictionary<string, string> { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = Kid };
    string body = B64(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + B64(JsonSerializer.SerializeToUtf8Bytes(payload));
    return body + "." + B64(key.SignData(Encoding.ASCII.GetBytes(body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
}

sealed class DeviceLogin(string clientId, string scope, string audience)
{
    public string ClientId { get; } = clientId;
    public string Scope { get; } = scope;
    public string Audience { get; } = audience;
    public int Polls;
}
