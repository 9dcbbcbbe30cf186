using CalneRel.Core;
using CalneRel.Core.Fiscal.Document;
using CalneRel.Core.Licensing;
using CalneRel.Core.Readiness;

namespace CalneRel.Tests.Reports;

/// <summary>
/// The licence step of the setup guide follows the issuance decision: an expired licence still
/// inside its grace period issues (Ok, with the grace line); past it, it blocks; an active licence
/// for another business blocks as a scope fault, not as an invalid licence.
/// </summary>
public sealed class SetupReadinessPolicyTests
{
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    private static ReadinessStep LicenceStep(LicenseValidationResult licence, LicenseScopeResult scope) =>
        SetupReadinessPolicy.Evaluate(new SetupReadinessInputs
        {
            Identity = new FiscalIdentityConfiguration("1", "812345678", "11"),
            ConfiguredIdentity = FiscalConfigIdentity.FromRaw("812345678", "11", "1"),
            Binding = new DeviceBindingInput { EnforcementEnabled = false },
            License = licence,
            LicenseScope = scope,
            LicenseClock = LicenseClockResult.Ok,
            NowUtc = Now,
        }).Single(s => s.Key == "license");

    private static LicenseValidationResult Expired(int daysAgo) => new()
    {
        State = LicenseState.Expired,
        Payload = new LicensePayload { ValidUntil = Now.AddDays(-daysAgo) },
    };

    [Fact]
    public void ExpiredLicence_IsOkInsideItsGracePeriod_AndMissingAfterIt()
    {
        var inGrace = LicenceStep(Expired(3), LicenseScopeResult.Ok);
        Assert.Equal(ReadinessState.Ok, inGrace.State);
        Assert.Equal("RdyLicenseGrace", inGrace.DetailKey);

        var pastGrace = LicenceStep(Expired(20), LicenseScopeResult.Ok);
        Assert.Equal(ReadinessState.Missing, pastGrace.State);
        Assert.Equal("RdyLicenseExpired", pastGrace.DetailKey);
    }

    [Fact]
    public void ActiveLicenceForAnotherBusiness_BlocksAsAScopeFault()
    {
        var step = LicenceStep(new LicenseValidationResult { State = LicenseState.Active },
            new LicenseScopeResult { OkForIssuance = false, HasMismatch = true });
        Assert.Equal(ReadinessState.Missing, step.State);
        Assert.Equal("RdyLicenseScope", step.DetailKey);
    }
}
