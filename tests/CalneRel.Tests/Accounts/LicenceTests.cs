/*
 * Checks LicenseService directly, with no UI. ImportAsync on a token signed by a throw-away P-256
 * key must report LICENSE_UNKNOWN_KEY, store nothing, and leave issuance blocked. A second test
 * runs LicenseScopePolicy.EvaluateForIssuance on a payload with an empty PosId and a business id
 * that differs from the expected one. Payload and Envelope build the same token shape as the
 * licence page tests.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalneRel.Core.Licensing;
using CalneRel.Services.Licensing;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// No licence signing key ships in the build: a signed licence token is refused, nothing is
/// stored, and new fiscal issuance stays blocked.
/// </summary>
[Collection("ProfileEnvironment")]
public sealed class LicenceTests : IDisposable
{
    /// <summary>
    /// Each test gets its own profile; the ProfileEnvironment collection keeps these tests from
    /// running in parallel with others in that collection.
    /// </summary>
    private readonly TestProfile _profile = new();

    public void Dispose() => _profile.Dispose();

    [Fact]
    public async Task SignedLicenceToken_IsRefused_AndIssuanceStaysBlocked()
    {
        // In-memory preferences, so the service reads and writes no real preferences store.
        var service = new LicenseService(new AccountsTestParts.MemoryPreferences());

        var result = await service.ImportAsync(SignedToken());

        Assert.False(result.Stored);
        // The code names the cause: the token's key id is not one the build verifies against.
        Assert.Equal("LICENSE_UNKNOWN_KEY", result.Status.Code);
        Assert.False(result.Status.HasVerifiedLicense);
        Assert.False(LicenseStorage.HasToken);

        // The block reports LICENSE_MISSING, not LICENSE_UNKNOWN_KEY: the refused token was never
        // stored, so issuance sees no licence at all.
        var decision = await service.EvaluateForIssuanceAsync();
        Assert.True(decision.Block);
        Assert.Equal("LICENSE_MISSING", decision.Code);
    }

    [Fact]
    public void ScopePolicy_ReportsAMismatchBeforeAMissingField()
    {
        // Two faults at once, an empty PosId and a BusinessNui that differs from the expectation;
        // the mismatch must be the primary finding.
        var scope = LicenseScopePolicy.EvaluateForIssuance(Payload() with { PosId = "" },
            new LicenseScopeExpectation { BusinessNui = "L99999999X", BranchId = "1", PosId = "1" });

        Assert.False(scope.OkForIssuance);
        Assert.True(scope.HasMismatch);
        Assert.Equal(LicenseScopeField.BusinessNui, scope.Primary!.Field);
    }

    /// <summary>
    /// Validity is set relative to the clock, so the payload is current whenever the test runs.
    /// </summary>
    private static LicensePayload Payload() => new()
    {
        LicenseId = "LIC-1",
        CustomerName = "Shop",
        BusinessNui = "L12345678A",
        BranchId = "1",
        PosId = "1",
        ValidFrom = DateTime.UtcNow.AddDays(-1),
        ValidUntil = DateTime.UtcNow.AddYears(1),
        IssuedAt = DateTime.UtcNow.AddDays(-1),
    };

    /// <summary>A token signed with a key of the test's own, which the build does not trust.</summary>
    private static string SignedToken()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return Envelope(Payload(), key, "test-key");
    }

    private static string Envelope(LicensePayload payload, ECDsa key, string kid)
    {
        // The canonical text is built from payload, algorithm and key id, and its UTF-8 bytes are
        // what gets signed.
        var canonical = LicenseCanonical.BuildV2(payload, "ES256", kid);
        var signature = key.SignData(Encoding.UTF8.GetBytes(canonical), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return JsonSerializer.Serialize(new LicenseEnvelope
        {
            Payload = payload, Alg = "ES256", KeyId = kid, Signature = Convert.ToBase64String(signature),
        });
    }
}
