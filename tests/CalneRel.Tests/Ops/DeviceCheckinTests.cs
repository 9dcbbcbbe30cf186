using CalneRel.Core.Control;
using CalneRel.Services;
using CalneRel.Services.Control;
using CalneRel.Services.Identity;
using CalneRel.Tests.Ui;

namespace CalneRel.Tests.Ops;

/// <summary>
/// A device check-in as the program makes it: the profile's own installation identity signs the
/// canonical, the client sends it to the device-control stand-in, which verifies the signature
/// against the installation's registered key; the schedule is then saved in the settings.
/// </summary>
[Collection("Headless")]
public sealed class DeviceCheckinTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public DeviceCheckinTests(HeadlessAppFixture app) { }

    public void Dispose() => _profile.Dispose();

    private async Task<PlanetInstallationIdentityService> ReadyInstallationAsync()
    {
        var db = _profile.Database();
        await db.InitializeDatabaseAsync();
        // The mint lock file sits under the throw-away profile's root, so parallel profiles do not
        // share it.
        var identity = new PlanetInstallationIdentityService(_profile.Keys, db,
            new FileInstallationMintLock(FileInstallationMintLock.ResolvePath(_profile.Root)));
        await identity.EnsureLocalInstallationAsync();
        return identity;
    }

    private static DeviceCheckinService Service(string baseUrl, IPlanetInstallationIdentityService identity, DeviceCheckinStateStore store)
    {
        var options = new ControlRuntimeOptions { BaseUrl = baseUrl };
        return new DeviceCheckinService(
            new PlanetControlClient(new PlanetControlHttpClientFactory(options), options),
            identity,
            facts: new DeviceCheckinFactsProvider(),
            stateStore: store);
    }

    [Fact]
    public async Task A_due_checkin_is_signed_accepted_and_the_next_one_scheduled()
    {
        var identity = await ReadyInstallationAsync();
        var installation = (await identity.TryGetReadyInstallationAsync())!;
        using var server = await StandInServer.StartAsync("ControlServer",
            "--installation", installation.PlanetInstallationId + "=" + await identity.TryGetPublicKeySpkiBase64Async());
        var store = new DeviceCheckinStateStore(new PreferencesService());
        // An empty state has no next attempt, so the first run is due.
        await store.SaveAsync(DeviceCheckinState.Empty);
        var service = Service(server.BaseUrl, identity, store);

        var first = await service.RunIfDueAsync();
        var state = await store.LoadAsync();
        // This run comes straight after a success and must be skipped as not yet due.
        var second = await service.RunIfDueAsync();

        Assert.True(first.Sent);
        Assert.Equal("accepted", state.LastOutcome);
        Assert.StartsWith("chk_", state.LastReference);
        Assert.Contains("checkin " + installation.PlanetInstallationId, server.Output);
        Assert.Contains(state.LastReference!, server.Output);
        Assert.Equal(0, state.ConsecutiveFailures);
        // The next attempt is scheduled at least one full Interval after the last success.
        Assert.True(state.NextAttemptUtc >= state.LastSuccessUtc + DeviceCheckinCadencePolicy.Interval);
        Assert.False(second.Sent); // not due again until the saved next attempt
    }

    [Fact]
    public async Task A_checkin_the_service_refuses_is_counted_and_retried_after_the_first_backoff()
    {
        var identity = await ReadyInstallationAsync();
        // The stand-in knows no installation, so it refuses the signature's owner.
        using var server = await StandInServer.StartAsync("ControlServer");
        var store = new DeviceCheckinStateStore(new PreferencesService());
        await store.SaveAsync(DeviceCheckinState.Empty);

        var outcome = await Service(server.BaseUrl, identity, store).RunNowAsync();
        var state = await store.LoadAsync();

        Assert.False(outcome.Sent);
        Assert.Equal("control.unknown_installation", state.LastOutcome);
        Assert.Equal(1, state.ConsecutiveFailures);
        Assert.Null(state.LastSuccessUtc);
        // The wait must fall between FirstRetry and 1.25 × FirstRetry, which allows up to 25%
        // added delay. With a FirstRetry of 4 minutes, for example, anything from 4 to 5 minutes
        // passes.
        var wait = state.NextAttemptUtc!.Value - state.LastAttemptUtc!.Value;
        Assert.InRange(wait, DeviceCheckinCadencePolicy.FirstRetry, DeviceCheckinCadencePolicy.FirstRetry * 1.25);
    }
}
