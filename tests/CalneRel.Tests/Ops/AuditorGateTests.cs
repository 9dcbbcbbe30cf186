using CalneRel.Models.Database;
using CalneRel.Services;
using CalneRel.Tests.Ui;
using CalneRel.ViewModels;

namespace CalneRel.Tests.Ops;

/// <summary>
/// The auditor dashboard's identity gate as the program joins it (MauiProgram's registrations, by
/// hand): audit content stays hidden until a valid auditor form opens a recorded access session.
/// </summary>
[Collection("Headless")]
public sealed class AuditorGateTests : IDisposable
{
    private readonly TestProfile _profile = new();

    public AuditorGateTests(HeadlessAppFixture app) { }

    public void Dispose() => _profile.Dispose();

    private async Task<(AuditorDashboardViewModel Vm, DatabaseService Db)> DashboardAsync()
    {
        var (db, _) = _profile.Build();
        await db.InitializeDatabaseAsync();
        var audit = new EnhancedAuditService(db);
        // The gate is built from the same services MauiProgram gives it, with the profile's key
        // store for the device identity.
        var gate = new AuditAccessGate(db,
            new DeviceIdentityService(new PreferencesService(), _profile.Keys),
            new TimeService(new AtkHttpClientFactory(db)),
            audit);
        return (new AuditorDashboardViewModel(audit, new AlertService(new ToastService()), db, gate), db);
    }

    private static void Fill(AuditorDashboardViewModel vm, string purpose)
    {
        // Every field except the purpose gets the same valid-looking value, so the two tests
        // differ only in the purpose's length.
        vm.GateAuditorName = "Arta Krasniqi";
        vm.GateEmployeeId = "ATK4471";
        vm.GateInstitution = "Administrata Tatimore";
        vm.GateControlNumber = "KC2026117";
        vm.GatePurpose = purpose;
    }

    [Fact]
    public async Task A_valid_auditor_form_opens_a_recorded_session_and_shows_the_audit_content()
    {
        var (vm, db) = await DashboardAsync();
        // This purpose is well over fifty characters.
        Fill(vm, "Kontroll i rregullt i regjistrave fiskale te periudhes se fundit, sipas urdhrit te kontrollit.");

        Assert.True(vm.IsGateOpen);
        // The command runs off the test thread, and the test then polls for its result.
        await Task.Run(() => vm.SubmitGateCommand.Execute(null));
        // The wait stops on either outcome, so a refusal is reported through GateError instead of
        // a long wait.
        await WaitUntil(() => !vm.IsGateOpen || vm.HasGateError);

        Assert.False(vm.HasGateError, vm.GateError);
        Assert.True(vm.IsContentVisible);
        var session = await db.GetConnection().Table<AuditorAccessSession>().FirstOrDefaultAsync();
        Assert.NotNull(session);
        Assert.Equal("ATK4471", session.EmployeeId);
        Assert.Equal("KC2026117", session.ControlNumber);
    }

    [Fact]
    public async Task A_purpose_under_fifty_characters_keeps_the_gate_closed_and_records_nothing()
    {
        var (vm, db) = await DashboardAsync();
        // "Kontroll." is 9 characters, under the fifty-character minimum.
        Fill(vm, "Kontroll.");

        await Task.Run(() => vm.SubmitGateCommand.Execute(null));
        await WaitUntil(() => vm.HasGateError);

        Assert.True(vm.IsGateOpen);
        Assert.False(vm.IsContentVisible);
        Assert.Equal(0, await db.GetConnection().Table<AuditorAccessSession>().CountAsync());
    }

    private static async Task WaitUntil(Func<bool> done)
    {
        // The loop polls at most 100 × 50 ms, about 5 seconds. It returns without failing, so the
        // assertions after it report whatever state was reached.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
    }
}
