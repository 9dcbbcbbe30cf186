/*
 * Builds the app's local account services over a TestProfile's database, for tests that need an
 * AuthenticationService without the app container. Build returns the service together with the
 * database and in-memory preferences it shares, so a test can seed users or read what the service
 * stored. UseAppStyles merges the shared style dictionaries into the running application's
 * resources, and Until gives tests a bounded poll for asynchronous view-model state. The nested
 * MemoryPreferences keeps preferences in a dictionary, and LocalOnlyIdentity reports Cloud
 * identity as off.
 */
using CalneRel.Core;
using CalneRel.Core.Identity;
using CalneRel.Services;
using CalneRel.Services.Identity;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;
using Microsoft.Maui.Controls;

namespace CalneRel.Tests.Accounts;

/// <summary>
/// MauiProgram's AuthenticationService registration, by hand, over a throw-away profile's database. The
/// preferences and the Cloud identity orchestrator are test doubles: Cloud identity is off, as
/// for the local sign-up path.
/// </summary>
internal static class AccountsTestParts
{
    public static (AuthenticationService Auth, DatabaseService Db, MemoryPreferences Prefs) Build(TestProfile profile, DatabaseService? db = null)
    {
        // With no database passed, a fresh one from the profile is used; passing one lets a test
        // build a second service set over data it already holds.
        db ??= profile.Database();
        var prefs = new MemoryPreferences();
        // The one db object fills several constructor parameters here and in the next call, and
        // prefs is shared by the session, authentication and license services, so they all read
        // and write the same state.
        var sessions = new LocalSessionService(profile.Keys, db, db, prefs);
        // LocalOnlyIdentity keeps AuthenticationService on the local sign-up path.
        var auth = new AuthenticationService(db, prefs, sessions, db, new LocalOnlyIdentity(),
            new EnhancedAuditService(db), new LicenseService(prefs));
        // Handing back db and prefs lets a test add users or inspect stored values alongside the
        // service.
        return (auth, db, prefs);
    }

    /// <summary>
    /// The styles App.xaml merges into the application's resources (AppStyles and
    /// SettingsStyles.xaml), for pages built outside App. Run on the main thread.
    /// </summary>
    public static void UseAppStyles()
    {
        // Application.Current is dereferenced with !, so this needs an application to exist
        // already; a BodySm key in its resources is taken to mean the styles were merged before,
        // and the method returns at once.
        var resources = Application.Current!.Resources;
        if (resources.ContainsKey("BodySm")) return;
        resources.MergedDictionaries.Add(new CalneRel.Resources.Styles.AppStyles());
        // SettingsStyles.xaml is loaded into its own dictionary that first merges a separate
        // AppStyles, giving the XAML those styles to resolve against while it is parsed.
        var settings = new ResourceDictionary { MergedDictionaries = { new CalneRel.Resources.Styles.AppStyles() } };
        // The XAML is read from the source tree under the repository root that
        // StandInServer.RepoRoot returns, so the file must be present in the checkout.
        Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(settings, File.ReadAllText(Path.Combine(
            CalneRel.Tests.Ops.StandInServer.RepoRoot(), "src", "CalneRel", "Resources", "Styles", "SettingsStyles.xaml")));
        resources.MergedDictionaries.Add(settings);
    }

    /// <summary>Polls until the condition holds (10 s at most).</summary>
    public static async Task Until(Func<Task<bool>> condition, string what)
    {
        // 200 tries with a 50 ms pause give about 10 seconds, plus however long the condition
        // itself takes.
        for (var i = 0; i < 200; i++)
        {
            // The condition is checked before the first pause, so one that already holds returns
            // without waiting.
            if (await condition()) return;
            await Task.Delay(50);
        }
        // The message names what never happened, so a failing test shows which step stalled.
        throw new TimeoutException(what);
    }

    internal sealed class MemoryPreferences : IPreferencesService
    {
        private readonly Dictionary<string, object?> _values = new();
        /// <summary>
        /// A missing key, a stored null or a value of another type all read as the default: a key
        /// set to 5 as int and read with GetAsync&lt;long&gt;(key, 0) gives 0, because a boxed int
        /// is not a long.
        /// </summary>
        public Task<T> GetAsync<T>(string key, T defaultValue) =>
            Task.FromResult(_values.TryGetValue(key, out var v) && v is T t ? t : defaultValue);
        /// <summary>
        /// Setting a key again overwrites the earlier value.
        /// </summary>
        public Task SetAsync<T>(string key, T value) { _values[key] = value; return Task.CompletedTask; }
    }

    /// <summary>An orchestrator with Cloud identity off; no Cloud call is expected.</summary>
    internal sealed class LocalOnlyIdentity : IPlanetIdentityOrchestrator
    {
        /// <summary>
        /// Decision reports UseLegacyLocalAuth and every status property below is empty or null, so
        /// readers see no Cloud state.
        /// </summary>
        public bool CloudIdentityEnabled => false;
        public IdentityFeatureDecision Decision => IdentityFeatureDecision.UseLegacyLocalAuth;
        public DateTimeOffset? ResendAvailableAtUtc => null;
        public string LastCorrelationId => "";
        public int? LastRetryAfterSeconds => null;
        public int? LastHttpStatus => null;
        /// <summary>
        /// Each Cloud operation throws NotSupportedException, so a test fails at once if the local
        /// path reaches one.
        /// </summary>
        public Task<(bool Success, string FailureReason, string EnrollmentId)> StartAdminEnrollmentAsync(string email, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(bool Success, string FailureReason)> ResendEnrollmentOtpAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(bool Success, string FailureReason)> ResendPasswordResetOtpAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(bool Success, string FailureReason, IdentityGrantClaims? Grant)> VerifyEnrollmentOtpAsync(string otp, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(bool Success, string FailureReason)> StartPasswordResetAsync(string email, string localUsername, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<(bool Success, string FailureReason, IdentityGrantClaims? Grant)> VerifyPasswordResetOtpAsync(string otp, CancellationToken ct = default) => throw new NotSupportedException();
        public Task MarkGrantConsumedAsync(IdentityGrantClaims grant, CancellationToken ct = default) => throw new NotSupportedException();
        public Task NotifyServerGrantConsumedAsync(IdentityGrantClaims grant, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// Draining and the consumed check answer instead of throwing, with zero items drained and
        /// no grant consumed, so code that calls them can carry on.
        /// </summary>
        public Task<int> DrainGrantConsumeOutboxAsync(CancellationToken ct = default) => Task.FromResult(0);
        public bool IsGrantConsumed(string jti) => false;
    }
}
