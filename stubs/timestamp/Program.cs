// Stand-in timestamp authority for tests - NOT a real TSA. It signs whatever it is sent with the
// key given on the command line, using the local clock, and keeps no records. Never trust its tokens.
//
// Answers POSTs on http://127.0.0.1:<port>/ (any path):
//  * RFC 3161: Content-Type application/timestamp-query -> application/timestamp-reply.
//    Echoes the request's message imprint, nonce and policy (default policy when none was asked);
//    the TSA certificate (and --chain certificates) are included only when certReq is set.
//  * Legacy Authenticode (what Timestamp.cs sends for its non-RFC 3161 format, selected there by a
//    "#authenticode" URL suffix): body is base64 of DER
//      SEQUENCE { OID 1.3.6.1.4.1.311.3.2.1, SEQUENCE { OID data, [0] EXPLICIT OCTET STRING sig } }
//    and the answer is base64 of a PKCS#7 SignedData that encapsulates the sig bytes as data, signed
//    by the TSA key (SHA-256) with contentType, signingTime and messageDigest attributes, certs included.
//    Anything not declared application/timestamp-query and not starting with a DER SEQUENCE is taken as legacy.
//
// Usage: Solid.Stubs.Timestamp --port N --cert tsa.pem --key tsa.key [--chain ca.pem]
//                              [--policy OID] [--ready FILE]
// --port 0 picks a free port. When listening it prints "listening on http://127.0.0.1:PORT/" and, with
// --ready, writes that URL to FILE.
using System.Net;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using BcAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

var opts = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (!args[i].StartsWith("--")) { Console.Error.WriteLine($"unexpected argument: {args[i]}"); return 2; }
    opts[args[i][2..]] = args[i + 1];
}
if (args.Length % 2 != 0 || !opts.ContainsKey("port") || !opts.ContainsKey("cert") || !opts.ContainsKey("key"))
{
    Console.Error.WriteLine("usage: Solid.Stubs.Timestamp --port N --cert tsa.pem --key tsa.key [--chain ca.pem] [--policy OID] [--ready FILE]");
    return 2;
}

List<object> ReadPem(string path)
{
    var list = new List<object>();
    using var reader = new PemReader(File.OpenText(path));
    for (object? o; (o = reader.ReadObject()) != null;) list.Add(o);
    return list;
}

var tsaCert = ReadPem(opts["cert"]).OfType<X509Certificate>().FirstOrDefault()
    ?? throw new InvalidDataException($"no certificate in {opts["cert"]}");
var tsaKey = ReadPem(opts["key"]).Select(o => o is AsymmetricCipherKeyPair pair ? pair.Private : o as AsymmetricKeyParameter)
    .FirstOrDefault(k => k is { IsPrivate: true }) ?? throw new InvalidDataException($"no private key in {opts["key"]}");
var certs = new List<X509Certificate> { tsaCert };
if (opts.TryGetValue("chain", out var chainPath))
    certs.AddRange(ReadPem(chainPath).OfType<X509Certificate>().Where(c => !c.Equals(tsaCert)));
var certStore = CollectionUtilities.CreateStore(certs);
string defaultPolicy = opts.GetValueOrDefault("policy", "1.3.6.1.4.1.55555.3161.1"); // arbitrary test OID

// RFC 3161: BouncyCastle does the work (it also checks the TSA certificate has the critical timeStamping EKU).
var tokenGenerator = new TimeStampTokenGenerator(tsaKey, tsaCert, TspAlgorithms.Sha256, defaultPolicy);
tokenGenerator.SetCertificates(certStore);
var gate = new object();
long serial = DateTimeOffset.UtcNow.ToUnixTimeSeconds() << 16;

byte[] Rfc3161(byte[] body)
{
    lock (gate)
    {
        // A new response generator each time: BouncyCastle's keeps status strings and failure bits between calls.
        var responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
        TimeStampResponse response;
        try
        {
            var request = new TimeStampRequest(body);
            response = responseGenerator.Generate(request, BigInteger.ValueOf(++serial), DateTime.UtcNow);
            Console.WriteLine($"rfc3161: alg={request.MessageImprintAlgOid} nonce={request.Nonce} policy={request.ReqPolicy ?? "(default)"} certReq={request.CertReq} -> status {response.Status}");
        }
        catch (Exception e) when (e is IOException or ArgumentException or InvalidCastException or TspException)
        {
            Console.WriteLine($"rfc3161: bad request: {e.Message}");
            response = responseGenerator.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, "bad request");
        }
        return response.GetEncoded();
    }
}

// Legacy Authenticode: PKCS#7 SignedData over the signature bytes taken from the request.
byte[] Authenticode(byte[] body)
{
    var request = Asn1Sequence.GetInstance(Convert.FromBase64String(Encoding.ASCII.GetString(body).Trim()));
    var type = DerObjectIdentifier.GetInstance(request[0]);
    if (type.Id != "1.3.6.1.4.1.311.3.2.1")
        throw new InvalidDataException($"not an Authenticode timestamp request: {type.Id}");
    var blob = Asn1Sequence.GetInstance(request[1]);
    var signature = Asn1OctetString.GetInstance(Asn1TaggedObject.GetInstance(blob[1]), true).GetOctets();

    var signedAttributes = new AttributeTable(new Asn1EncodableVector(
        new BcAttribute(CmsAttributes.SigningTime, new DerSet(new Time(DateTime.UtcNow)))));
    var generator = new CmsSignedDataGenerator();
    generator.AddSigner(tsaKey, tsaCert, CmsSignedGenerator.DigestSha256, signedAttributes, null);
    generator.AddCertificates(certStore);
    CmsSignedData signedData;
    lock (gate) signedData = generator.Generate(new CmsProcessableByteArray(signature), true);
    Console.WriteLine($"authenticode: signed {signature.Length} signature bytes");
    return Encoding.ASCII.GetBytes(Convert.ToBase64String(signedData.ContentInfo.GetEncoded(Asn1Encodable.Der)));
}

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(opts["port"])));
var app = builder.Build();

async Task<IResult> Handle(HttpRequest http)
{
    using var buffer = new MemoryStream();
    await http.Body.CopyToAsync(buffer);
    byte[] body = buffer.ToArray();
    // Legacy requests are base64 text ("MI..."), so a leading DER SEQUENCE byte also means RFC 3161.
    bool rfc3161 = (http.ContentType?.StartsWith("application/timestamp-query", StringComparison.OrdinalIgnoreCase) ?? false)
        || (body.Length > 0 && body[0] == 0x30);
    try
    {
        return rfc3161
            ? Results.Bytes(Rfc3161(body), "application/timestamp-reply")
            : Results.Bytes(Authenticode(body), "application/octet-stream");
    }
    catch (Exception e)
    {
        Console.WriteLine($"{(rfc3161 ? "rfc3161" : "authenticode")}: error: {e.Message}");
        return Results.BadRequest(e.Message);
    }
}
app.MapPost("/", Handle);
app.MapPost("/{**path}", Handle);

await app.StartAsync();
var port = new Uri(app.Urls.First()).Port;
string url = $"http://127.0.0.1:{port}/";
Console.WriteLine($"listening on {url}");
if (opts.TryGetValue("ready", out var readyFile))
    File.WriteAllText(readyFile, url + "\n");
await app.WaitForShutdownAsync();
return 0;
