/*
 * Checks ReleaseManifestVerifier against envelopes signed with StubRelease's key. A correct
 * signature under the pinned key id is trusted and its payload is parsed. A changed payload or an
 * unpinned key id is refused as an authority failure, with its code and no payload.
 */
using CalneRel.Core.Updates;

namespace CalneRel.Tests.Updates;

public sealed class ReleaseManifestVerifierTests
{
    private const string KeyId = "stub-release-v1";
    private const string Origin = "https://127.0.0.1:48443/";

    /// <summary>
    /// The registry maps the one key id to the public key exported from the same PEM that Sign
    /// uses, so genuine signatures verify.
    /// </summary>
    private static readonly IReleaseKeyRegistry Keys =
        ReleaseKeyLoader.FromPairs(KeyId, StubRelease.SpkiB64()).Registry;

    /// <summary>
    /// Sixty-four hex characters have the form of a SHA-256 digest; the size 1234 is read back from
    /// the parsed payload.
    /// </summary>
    private static readonly byte[] Payload = StubRelease.Payload(
        Origin + "stable/windows/MimeNia-99.0.0-990-windows.exe", new string('a', 64), 1234);

    private static ReleaseManifestResult Verify(byte[] envelope) =>
        ReleaseManifestVerifier.Verify(envelope, Keys, ArtifactUrlPolicy.ForOrigin(Origin));

    [Fact]
    public void A_payload_signed_by_a_pinned_key_is_trusted()
    {
        var result = Verify(StubRelease.Envelope(KeyId, Payload, StubRelease.Sign(Payload)));

        Assert.True(result.IsTrusted, result.Code);
        Assert.Equal(KeyId, result.KeyId);
        // The payload's version_display "99.0.0" is expected to come back as Version(99, 0, 0).
        Assert.Equal(new Version(99, 0, 0), result.Payload!.VersionDisplay);
        Assert.Equal(1234, result.Payload.ArtifactSizeBytes);
    }

    [Fact]
    public void A_payload_changed_after_signing_is_refused()
    {
        var changed = StubRelease.Payload(
            Origin + "stable/windows/MimeNia-99.0.0-990-windows.exe", new string('b', 64), 1234);

        // The signature covers the original Payload while the envelope carries the changed bytes,
        // which differ only in the digest.
        var result = Verify(StubRelease.Envelope(KeyId, changed, StubRelease.Sign(Payload)));

        Assert.False(result.IsTrusted);
        Assert.True(result.IsAuthorityFailure);
        Assert.Equal("update.bad_signature", result.Code);
        Assert.Null(result.Payload);
    }

    [Fact]
    public void A_key_id_the_build_does_not_pin_is_refused()
    {
        var result = Verify(StubRelease.Envelope("other-release-v1", Payload, StubRelease.Sign(Payload)));

        Assert.False(result.IsTrusted);
        Assert.True(result.IsAuthorityFailure);
        Assert.Equal("update.unknown_key_id", result.Code);
    }
}
