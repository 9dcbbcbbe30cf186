// Stand-in for the Planet release server, for local runs and tests: HTTPS on 127.0.0.1 with the
// self-signed certificate beside this file. It publishes one release of a given installer file: at start
// it hashes the file and signs a schema-2 manifest for it with release-signing-key.pem (ECDSA P-256,
// SHA-256, DER over the payload bytes, in the {key_id, payload_b64, signature_der_b64} envelope), then serves
//   GET /{channel}/{platform}/manifest-v2.json   the signed envelope
//   GET /{channel}/{platform}/{file name}        the installer bytes
// Usage: dotnet run --project stubs/ReleaseServer -- --artifact FILE [--port 48443] [--version 99.0.0]
//        [--build 990] [--channel stable] [--platform windows] [--key-id stub-release-v1]
// Prints "listening https://127.0.0.1:PORT/" when ready.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var options = new Dictionary<string, string>(StringComparer.Ordinal)
{
    ["--port"] = "48443", ["--version"] = "99.0.0", ["--build"] = "990", ["--channel"] = "stable",
    ["--platform"] = "windows", ["--key-id"] = "stub-release-v1", ["--artifact"] = "",
};
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (!options.ContainsKey(args[i])) { Console.Error.WriteLine("unknown argument " + args[i]); return 2; }
    options[args[i]] = args[i + 1];
}
var artifact = options["--artifact"];
if (!File.Exists(artifact)) { Console.Error.WriteLine("--artifact FILE is required"); return 2; }
string channel = options["--channel"], platform = options["--platform"], fileName = Path.GetFileName(artifact);

var here = AppContext.BaseDirectory;
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(here, "tls-cert.pem"), Path.Combine(here, "tls-key.pem"));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(options["--port"], CultureInfo.InvariantCulture), o => o.UseHttps(cert)));
var app = builder.Build();

byte[] envelope = [];
app.MapGet($"/{channel}/{platform}/manifest-v2.json", () => Results.Bytes(envelope, "application/json"));
app.MapGet($"/{channel}/{platform}/{fileName}", () => Results.File(Path.GetFullPath(artifact), "application/octet-stream"));

await app.StartAsync();
var port = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
    .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First()).Port;
var origin = $"https://127.0.0.1:{port}/";

// The manifest names the bound origin, so it is signed once the port is known.
var bytes = await File.ReadAllBytesAsync(artifact);
var payload = JsonSerializer.SerializeToUtf8Bytes(new
{
    schema = 2,
    app_id = "mimenia",
    platform,
    channel,
    version_display = options["--version"],
    build_number = long.Parse(options["--build"], CultureInfo.InvariantCulture),
    published_at_utc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
    artifact_url = $"{origin}{channel}/{platform}/{fileName}",
    artifact_sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
    artifact_size_bytes = bytes.LongLength,
    minimum_supported_version = (string?)null,
    mandatory_reason = (string?)null,
    release_notes_sq = (string?)null,
    release_notes_en = (string?)null,
});
using (var key = ECDsa.Create())
{
    key.ImportFromPem(await File.ReadAllTextAsync(Path.Combine(here, "release-signing-key.pem")));
    envelope = JsonSerializer.SerializeToUtf8Bytes(new
    {
        key_id = options["--key-id"],
        payload_b64 = Convert.ToBase64String(payload),
        signature_der_b64 = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
    });
}

Console.WriteLine("listening " + origin);
await app.WaitForShutdownAsync();
return 0;
