// Stand-in for the ATK fiscalisation server: a small HTTP server on 127.0.0.1, not the real service.
// It does the work the app's calls need, with no canned answers:
//   POST /Onboarding  checks the request, signs the till's certificate request with its own CA
//                     (subject O=NUI, OU=POS, L=branch) and returns {businessName, certificate}.
//   POST /Splitting   checks the client certificate (issued by its CA), the ECDSA-SHA256 signature of
//                     the body (X-Signature), the identity headers against the certificate, the coupon
//                     arithmetic and the reference of a correction, then registers the coupon and
//                     returns {transactionID}, a positive decimal id of its own for each coupon;
//                     a refusal is 400 {error}.
//   GET /             a liveness page.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace CalneRel.Stubs.AtkServer;

public sealed record RegisteredCoupon(string CouponId, string Nuikf, int Type, string ReferenceNo, long TotalCents, string TransactionId);

public sealed class AtkServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ECDsa _caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X509Certificate2 _ca;
    private readonly ConcurrentDictionary<string, RegisteredCoupon> _coupons = new();
    private readonly CancellationTokenSource _stop = new();
    private long _lastTransactionId;

    public string BaseUrl { get; }

    /// <summary>Coupons registered so far, by CouponId.</summary>
    public IReadOnlyDictionary<string, RegisteredCoupon> Coupons => _coupons;

    private AtkServer(int port)
    {
        var req = new CertificateRequest("CN=ATK stand-in CA", _caKey, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        _ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    /// <summary>Starts on a free port of 127.0.0.1 (or the given one).</summary>
    public static AtkServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        var server = new AtkServer(port);
        server._listener.Start();
        _ = Task.Run(server.LoopAsync);
        return server;
    }

    public static async Task Main(string[] args)
    {
        using var server = Start(args.Length > 0 ? int.Parse(args[0]) : 0);
        Console.WriteLine($"ATK stand-in listening on {server.BaseUrl}");
        await Task.Delay(Timeout.Infinite);
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => HandleAsync(ctx));
        }
    }

    private async Task HandleAsync(HttpListenerContext ctx)
    {
        int status;
        object reply;
        try
        {
            using var ms = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(ms);
            var body = ms.ToArray();
            (status, reply) = (ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath) switch
            {
                ("POST", "/Onboarding") => Onboard(body),
                ("POST", "/Splitting") => Split(ctx.Request, body),
                ("GET", "/") => (200, new { service = "ATK stand-in" }),
                _ => (404, new { error = "not found" })
            };
        }
        catch (Exception ex)
        {
            (status, reply) = (400, new { error = ex.Message });
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }

    private (int, object) Onboard(byte[] body)
    {
        using var doc = JsonDocument.Parse(body);
        var r = doc.RootElement;
        long nui = r.GetProperty("nui").GetInt64(), pos = r.GetProperty("posId").GetInt64(), branch = r.GetProperty("branchId").GetInt64();
        if (nui <= 0 || pos <= 0 || branch <= 0 || string.IsNullOrWhiteSpace(r.GetProperty("fiscalizationNo").GetString()))
            return (400, new { error = "NUI, POS, branch and fiscalization number are required." });
        var csr = CertificateRequest.LoadSigningRequest(Convert.FromBase64String(r.GetProperty("csr").GetString()!),
            HashAlgorithmName.SHA256, CertificateRequestLoadOptions.Default);
        var subject = Parse(csr.SubjectName.Name);
        if (subject.GetValueOrDefault("O") != nui.ToString() || subject.GetValueOrDefault("OU") != pos.ToString() ||
            subject.GetValueOrDefault("L") != branch.ToString())
            return (400, new { error = "The certificate request does not name the business being onboarded." });
        var serial = RandomNumberGenerator.GetBytes(12);
        using var cert = csr.Create(_ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1), serial);
        return (200, new { businessName = $"Business {nui}", certificate = Convert.ToBase64String(cert.RawData) });
    }

    private (int, object) Split(HttpListenerRequest request, byte[] body)
    {
        var certB64 = request.Headers["X-Certificate"];
        var sigB64 = request.Headers["X-Signature"];
        if (string.IsNullOrEmpty(certB64) || string.IsNullOrEmpty(sigB64))
            return (401, new { error = "The coupon is not signed." });
        using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certB64));
        using (var chain = new X509Chain())
        {
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(_ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            if (!chain.Build(cert))
                return (401, new { error = "The client certificate was not issued by ATK." });
        }
        using (var key = cert.GetECDsaPublicKey())
        {
            if (key is null || !key.VerifyData(body, Convert.FromBase64String(sigB64), HashAlgorithmName.SHA256))
                return (401, new { error = "The coupon signature does not verify." });
        }
        var subject = Parse(cert.Subject);
        using var doc = JsonDocument.Parse(body);
        var c = doc.RootElement;
        if (c.GetProperty("BEN").GetString() != subject.GetValueOrDefault("O") ||
            request.Headers["fiscalDeviceId"] != subject.GetValueOrDefault("OU") ||
            request.Headers["hdrBranchNo"] != subject.GetValueOrDefault("L"))
            return (400, new { error = "BEN, fiscalDeviceId or hdrBranchNo differ from the certificate." });

        var couponId = c.GetProperty("CouponId").GetString() ?? "";
        var nuikf = c.GetProperty("NUIKF").GetString() ?? "";
        var type = c.GetProperty("Type").GetInt32();
        var reference = c.GetProperty("ReferenceNo").GetString() ?? "";
        var total = c.GetProperty("TOTLAMT").GetInt64();
        if (couponId.Length == 0 || nuikf.Length == 0 || nuikf.Length > 16)
            return (400, new { error = "CouponId and a NUIKF of at most 16 characters are required." });
        if (type is < 1 or > 3)
            return (400, new { error = $"Unknown Type {type}." });
        if (type == 1 && reference != "0")
            return (400, new { error = "A sale carries ReferenceNo 0." });
        if (type != 1 && !_coupons.TryGetValue(reference, out _))
            return (400, new { error = $"ReferenceNo {reference} names no registered coupon." });
        var itemTotal = c.GetProperty("Items").EnumerateArray().Sum(i => i.GetProperty("Total").GetInt64());
        if (itemTotal != total * 100)
            return (400, new { error = $"Items total {itemTotal} differs from TOTLAMT {total}." });
        var paid = c.GetProperty("Payments").EnumerateArray().Sum(p => p.GetProperty("Amount").GetInt64());
        if (paid != total)
            return (400, new { error = $"Payments {paid} differ from TOTLAMT {total}." });
        var groups = c.GetProperty("TaxGroups").EnumerateArray().Sum(g => g.GetProperty("TotalForTax").GetInt64() + g.GetProperty("TotalTax").GetInt64());
        if (groups != total)
            return (400, new { error = $"Tax groups {groups} differ from TOTLAMT {total}." });

        var registered = _coupons.GetOrAdd(couponId, id => new RegisteredCoupon(id, nuikf, type, reference, total,
            Interlocked.Increment(ref _lastTransactionId).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (registered.Nuikf != nuikf)
            return (409, new { error = $"CouponId {couponId} is already registered for another coupon." });
        return (200, new { transactionID = registered.TransactionId });
    }

    private static Dictionary<string, string> Parse(string dn)
    {
        var map = new Dictionary<string, string>();
        foreach (var part in dn.Split(','))
        {
            var kv = part.Split('=', 2);
            if (kv.Length == 2) map.TryAdd(kv[0].Trim(), kv[1].Trim());
        }
        return map;
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        _caKey.Dispose();
        _ca.Dispose();
    }
}
