using CalneRel.Core;
using CalneRel.Services;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Licensing;

namespace CalneRel.Tests.Fiscal;

/// <summary>
/// The till's neighbours that the fiscal tests give FiscalService in place of the program's: the
/// licence (the check stays in force: each test says whether it blocks; no key is ever made), a
/// clock in step with ATK, the network state and the device binding.
/// </summary>
internal static class TillDoubles
{
    /// <summary>
    /// Only the issuance decision is answered. Status, import and remove throw, so a fiscal path
    /// that reaches them fails the test instead of passing quietly. The block flag picks
    /// LICENSE_MISSING or LICENSE_VALID.
    /// </summary>
    internal sealed class Licence(bool block) : ILicenseService
    {
        public Task<LicenseUiStatus> GetStatusAsync() => throw new NotSupportedException();
        public Task<LicenseImportResult> ImportAsync(string tokenText) => throw new NotSupportedException();
        public Task<LicenseUiStatus> RemoveAsync() => throw new NotSupportedException();
        public Task<LicenseIssuanceDecision> EvaluateForIssuanceAsync(LicenseClockInputs? clock = null) =>
            Task.FromResult(block
                ? new LicenseIssuanceDecision { Block = true, Code = "LICENSE_MISSING", Reason = "No MimeNia license is installed." }
                : new LicenseIssuanceDecision { Block = false, Code = "LICENSE_VALID" });
    }

    internal sealed class Clock : ITimeService
    {
        public DateTime NowUtc => DateTime.UtcNow;
        public DateTime NowLocal => DateTime.Now;
        public TimeSpan? LastKnownDrift => TimeSpan.Zero;
        public DateTime? LastSyncUtc => DateTime.UtcNow;
        /// <summary>
        /// Zero drift and an always-acceptable clock mean fiscal operations are never held back for
        /// time.
        /// </summary>
        public bool IsAcceptableForFiscalOps => true;
        /// <summary>
        /// A forced sync throws rather than reaching out to a time server.
        /// </summary>
        public Task<TimeSyncResult> SyncOnceAsync(CancellationToken ct = default) => throw new NotSupportedException();
        public Task StartBackgroundSyncAsync(TimeSpan interval, CancellationToken ct = default) => Task.CompletedTask;
    }

    internal sealed class Offline : IOfflineStateService
    {
        public bool IsOffline { get; private set; }
        public DateTime? OfflineSinceUtc { get; private set; }
        public event EventHandler<bool>? OfflineStateChanged;
        /// <summary>
        /// Only going offline raises OfflineStateChanged; going back online just resets both
        /// properties.
        /// </summary>
        public void MarkOffline(string reason) { IsOffline = true; OfflineSinceUtc = DateTime.UtcNow; OfflineStateChanged?.Invoke(this, true); }
        public Task MarkOnlineAsync(int replayedCouponCount) { IsOffline = false; OfflineSinceUtc = null; return Task.CompletedTask; }
    }

    internal sealed class Binding : IFiscalDeviceBindingService
    {
        /// <summary>
        /// Every issuance is allowed with DEVBIND_OK, so binding never decides a fiscal test's
        /// outcome.
        /// </summary>
        public Task<DeviceBindingEvaluation> EvaluateForIssuanceAsync() => Task.FromResult(new DeviceBindingEvaluation
        {
            Result = new DeviceBindingResult(DeviceBindingDecision.Allow, "DEVBIND_OK", "")
        });
        public Task EstablishForCurrentDeviceAsync(int userId, string reason) => Task.CompletedTask;
        public Task<DeviceBindingStatus> GetStatusAsync() => throw new NotSupportedException();
    }
}
