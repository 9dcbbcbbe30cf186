/*
 * Uploads a freshly built support bundle under one shared deadline. It confirms the installation
 * is ready, builds and size-checks the zip, gets a signed upload grant from the control client,
 * then PUTs the bytes. Each refusal returns an outcome code instead of throwing. Timeouts and HTTP
 * transport failures also become codes, while the caller's own cancellation propagates.
 */
#nullable enable
using System.Net.Http.Headers;
using System.Security.Cryptography;
using CalneRel.Core.Control;
using CalneRel.Services.Control;
using CalneRel.Services.Identity;

namespace CalneRel.Services.Support;

/// <summary>
/// Sends a support bundle: builds it, asks the control service for an upload grant signed by the
/// Ready installation over <see cref="SupportCanonical.UploadGrant"/> (bundle SHA-256 and size),
/// then PUTs the bytes to the granted URL.
/// </summary>
public sealed class SupportBundleUploader : ISupportBundleUploader
{
    /// <summary>The whole send, bundle build included, ends within this deadline.</summary>
    private static readonly TimeSpan Deadline = TimeSpan.FromMinutes(2);

    private readonly IPlanetControlClient _control;
    private readonly IPlanetInstallationIdentityService _identity;
    private readonly ISupportBundleService _bundle;

    public SupportBundleUploader(IPlanetControlClient control, IPlanetInstallationIdentityService identity, ISupportBundleService bundle)
    {
        _control = control;
        _identity = identity;
        _bundle = bundle;
    }

    /// <summary>
    /// Mirrors the control client; when it is false, UploadAsync returns before doing any work.
    /// </summary>
    public bool IsConfigured => _control.IsConfigured;

    public async Task<SupportUploadOutcome> UploadAsync(CancellationToken ct = default)
    {
        if (!IsConfigured)
            return new SupportUploadOutcome { Ok = false, Code = "support.upload_not_configured" };

        // Either the caller's token or the two-minute limit cancels every awaited step below
        // through deadline.Token.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Deadline);
        try
        {
            var installation = await _identity.TryGetReadyInstallationAsync(deadline.Token).ConfigureAwait(false);
            if (installation is null)
                return new SupportUploadOutcome { Ok = false, Code = "support.installation_not_ready" };

            var (zip, _) = await _bundle.BuildAsync(deadline.Token).ConfigureAwait(false);
            // The size check runs before signing, so an out-of-range bundle is never offered for a
            // grant.
            if (zip.LongLength < SupportCanonical.BundleMinBytes || zip.LongLength > SupportCanonical.BundleMaxBytes)
                return new SupportUploadOutcome { Ok = false, Code = "support.bundle_size" };

            // The same nonce, timestamp, lowercase-hex SHA-256 and size that are signed here are
            // sent in the request alongside the signature.
            var facts = new SupportUploadFacts
            {
                InstallationId = installation.PlanetInstallationId,
                Nonce = SupportCanonical.NewNonce(),
                SignedAtUtc = DateTime.UtcNow,
                BundleSha256 = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(),
                BundleSizeBytes = zip.LongLength,
            };
            // A null signature is reported with the same code as an unready installation.
            var signature = await _identity.TrySignReadyCanonicalAsync(SupportCanonical.UploadGrant(facts), deadline.Token).ConfigureAwait(false);
            if (signature is null)
                return new SupportUploadOutcome { Ok = false, Code = "support.installation_not_ready" };

            var grant = await _control.RequestSupportUploadAsync(new SupportUploadRequestDto
            {
                InstallationId = facts.InstallationId,
                Nonce = facts.Nonce,
                SignedAt = SupportCanonical.Instant(facts.SignedAtUtc),
                BundleSha256 = facts.BundleSha256,
                BundleSizeBytes = facts.BundleSizeBytes,
                SignatureDerB64 = signature,
            }, deadline.Token).ConfigureAwait(false);
            // A grant is used only if it succeeded and carries an absolute https URL. Otherwise
            // its own error code is returned, or support.upload_refused when it has none, as with
            // an Ok grant whose URL is http.
            if (!grant.Ok || grant.Value is null
                || !Uri.TryCreate(grant.Value.UploadUrl, UriKind.Absolute, out var target)
                || target.Scheme != Uri.UriSchemeHttps)
                return new SupportUploadOutcome { Ok = false, Code = grant.ErrorCode ?? "support.upload_refused", CorrelationId = grant.CorrelationId };

            // A dedicated client checks certificate revocation for the upload host and is disposed
            // after this one PUT.
            using var http = new HttpClient(new HttpClientHandler { CheckCertificateRevocationList = true });
            using var content = new ByteArrayContent(zip);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            using var resp = await http.PutAsync(target, content, deadline.Token).ConfigureAwait(false);
            // Both results carry the correlation id from the grant's value, not the grant's outer
            // one.
            return resp.IsSuccessStatusCode
                ? new SupportUploadOutcome { Ok = true, CorrelationId = grant.Value.CorrelationId }
                : new SupportUploadOutcome { Ok = false, Code = "support.upload_failed", CorrelationId = grant.Value.CorrelationId };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter tells the deadline apart from the caller: caller cancellation is
            // rethrown, and only the two-minute expiry becomes support.upload_timeout.
            return new SupportUploadOutcome { Ok = false, Code = "support.upload_timeout" };
        }
        catch (HttpRequestException)
        {
            return new SupportUploadOutcome { Ok = false, Code = "support.upload_offline" };
        }
    }
}
