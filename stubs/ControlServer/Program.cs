// Stand-in for the Planet device-control service, for local runs and tests: HTTPS on 127.0.0.1 with the
// self-signed certificate beside this file. It keeps the installations it is told about (id and public key,
// as the identity service would have registered them), rebuilds each request's signed canonical from its
// fields, verifies the ECDSA P-256 signature, refuses stale or replayed requests, and answers:
//   POST /device-checkins   -> {"reference": ...}
//   POST /support-uploads   -> {"upload_url": ..., "correlation_id": ...}; PUT to that URL stores the bundle
//                              once its size and SHA-256 match the signed grant.
// Usage: dotnet run --project stubs/ControlServer -- [--port 48445] [--uploads DIR] [--installation ID=SPKI_B64 ...]
// Prints "listening https://127.0.0.1:PORT/" when ready, then one line per accepted request.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var port = 48445;
var uploads = Path.Combine(Path.GetTempPath(), "control-stand-in-uploads");
var installations = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1], CultureInfo.InvariantCulture); break;
        case "--uploads": uploads = args[i + 1]; break;
        case "--installation":
            var pair = args[i + 1].Split('=', 2);
            installations[pair[0]] = Convert.FromBase64String(pair[1]);
            break;
        default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
    }
}
Directory.CreateDirectory(uploads);

var here = AppContext.BaseDirectory;
var cert = X509Certificate2.CreateFromPemFile(Path.Combine(here, "tls-cert.pem"), Path.Combine(here, "tls-key.pem"));
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(cert)));
var app = builder.Build();

var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
var seenNonces = new ConcurrentDictionary<string, bool>(StringComparer.Ordinal);
var grants = new ConcurrentDictionary<string, (string Sha256, long Size, string CorrelationId)>(StringComparer.Ordinal);
const char Sep = '\u001F';

IResult Refuse(int status, string code) =>
    Results.Json(new { code, correlation_id = "err_" + RandomNumberGenerator.GetHexString(12, true) }, json, statusCode: status);

// Shared checks of a signed request: known installation, fresh instant, unused nonce, valid signature.
IResult? Verify(string installationId, string nonce, string signedAt, string canonical, string signatureB64)
{
    if (!installations.TryGetValue(installationId, out var spki))
        return Refuse(403, "control.unknown_installation");
    if (!DateTime.TryParse(signedAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var at)
        || Math.Abs((DateTime.UtcNow - at).TotalMinutes) > 10)
        return Refuse(401, "control.stale_signature");
    using var key = ECDsa.Create();
    key.ImportSubjectPublicKeyInfo(spki, out _);
    byte[] signature;
    try { signature = Convert.FromBase64String(signatureB64); }
    catch (FormatException) { return Refuse(401, "control.bad_signature"); }
    if (!key.VerifyData(Encoding.UTF8.GetBytes(canonical), signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        return Refuse(401, "control.bad_signature");
    if (!seenNonces.TryAdd(installationId + Sep + nonce, true))
        return Refuse(409, "control.replayed_nonce");
    return null;
}

string S(JsonElement body, string name) =>
    body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

app.MapPost("/device-checkins", (JsonElement body) =>
{
    var fields = new[] { "installation_id", "nonce", "signed_at", "app_version", "app_build", "platform",
        "os_version", "architecture", "build_hash", "release_channel" }.Select(f => S(body, f)).ToArray();
    if (fields.Any(f => f.Length == 0) || fields[5] is not ("windows" or "android"))
        return Refuse(400, "control.bad_request");
    var canonical = "planet.control.devicecheckin.v1" + Sep + string.Join(Sep, fields);
    if (Verify(fields[0], fields[1], fields[2], canonical, S(body, "signature_der_b64")) is { } refused)
        return refused;
    var reference = "chk_" + RandomNumberGenerator.GetHexString(16, true);
    Console.WriteLine($"checkin {fields[0]} {fields[3]}/{fields[4]} {fields[5]} {reference}");
    return Results.Json(new { reference }, json);
});

app.MapPost("/support-uploads", (JsonElement body) =>
{
    string id = S(body, "installation_id"), nonce = S(body, "nonce"), signedAt = S(body, "signed_at"), sha = S(body, "bundle_sha256");
    long size = body.TryGetProperty("bundle_size_bytes", out var s) && s.TryGetInt64(out var n) ? n : -1;
    if (id.Length == 0 || nonce.Length == 0 || sha.Length != 64 || size < 512 || size > 5 * 1024 * 1024)
        return Refuse(400, "control.bad_request");
    var canonical = string.Join(Sep, "planet.control.supportupload.v1", id, nonce, signedAt, sha, size.ToString(CultureInfo.InvariantCulture));
    if (Verify(id, nonce, signedAt, canonical, S(body, "signature_der_b64")) is { } refused)
        return refused;
    var grant = RandomNumberGenerator.GetHexString(24, true);
    var correlationId = "sup_" + RandomNumberGenerator.GetHexString(16, true);
    grants[grant] = (sha, size, correlationId);
    return Results.Json(new { upload_url = $"https://127.0.0.1:{port}/support-uploads/{grant}/bundle", correlation_id = correlationId }, json);
});

app.MapPut("/support-uploads/{grant}/bundle", async (string grant, HttpRequest request) =>
{
    if (!grants.TryRemove(grant, out var expected))
        return Refuse(404, "control.unknown_grant");
    using var buffer = new MemoryStream();
    await request.Body.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    if (bytes.LongLength != expected.Size || Convert.ToHexStringLower(SHA256.HashData(bytes)) != expected.Sha256)
        return Refuse(422, "control.bundle_mismatch");
    await File.WriteAllBytesAsync(Path.Combine(uploads, expected.CorrelationId + ".zip"), bytes);
    Console.WriteLine($"upload {expected.CorrelationId} {bytes.LongLength}");
    return Results.StatusCode(201);
});

await app.StartAsync();
// With --port 0 the system picks a free port; the grant URLs name the one bound.
port = new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
    .Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First()).Port;
Console.WriteLine($"listening https://127.0.0.1:{port}/");
await app.WaitForShutdownAsync();
return 0;
