using SQLite;
using CalneRel.Core.Audit;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Validate builds an AtkInspectorPurpose, so the form accepts exactly what the purpose accepts.
/// </summary>
public class AuditorPurposeForm
{
    public string AuditorName { get; set; } = "";
    public string EmployeeId { get; set; } = "";
    public string Institution { get; set; } = "";
    public string ControlNumber { get; set; } = "";
    public string Purpose { get; set; } = "";

    // Delegates to AtkInspectorPurpose.Validate() so the form and any other
    // caller share one set of rules.
    public (bool Valid, string Reason) Validate() => new AtkInspectorPurpose
    {
        InspectorName = AuditorName,
        EmployeeId = EmployeeId,
        Institution = Institution,
        ControlNumber = ControlNumber,
        Purpose = Purpose
    }.Validate();
}

public class AuditAccessGate : IAuditAccessGate
{
    private readonly IDatabaseService _db;
    private readonly IDeviceIdentityService _deviceIdentity;
    private readonly ITimeService _time;
    private readonly IAuditService _audit;

    public AuditAccessGate(IDatabaseService db, IDeviceIdentityService deviceIdentity, ITimeService time,
        IAuditService audit)
    {
        _db = db;
        _deviceIdentity = deviceIdentity;
        _time = time;
        _audit = audit;
    }

    public async Task<int?> BeginSessionAsync(AuditorPurposeForm form)
    {
        // Validated again because this gate can be called without going through AtkInspectorGate.
        var (valid, _) = form.Validate();
        if (!valid) return null;

        var device = await _deviceIdentity.GetAsync();

        // Record the access in the system access log first so the session row
        // can point at it.
        var accessLog = new SystemAccessLog
        {
            Username = form.EmployeeId,
            FullName = form.AuditorName,
            Role = "Auditor",
            LoginTime = _time.NowLocal,
            LoginSuccess = true,
            IsActive = true,
            DeviceInfo = device.Fingerprint
        };
        var conn = await GetConnectionAsync();
        // The insert fills in accessLog.Id, which the session row below stores as its link.
        await conn.InsertAsync(accessLog);
        var session = new AuditorAccessSession
        {
            StartedAt = _time.NowLocal,
            AuditorName = form.AuditorName,
            EmployeeId = form.EmployeeId,
            Institution = form.Institution,
            ControlNumber = form.ControlNumber,
            Purpose = form.Purpose,
            SystemAccessLogId = accessLog.Id,
            DeviceFingerprint = device.Fingerprint
        };
        // The two inserts are not in one transaction, so a failure here leaves an access-log row
        // without a session.
        await conn.InsertAsync(session);

        // Best-effort audit log: a session that opened but could not be logged
        // still opens.
        try
        {
            await _audit.LogSystemModificationAsync(
                "AUDITOR_ACCESS_START",
                $"Auditor {form.AuditorName} ({form.EmployeeId}) from {form.Institution}; case {form.ControlNumber}",
                form.EmployeeId,
                _time.NowLocal);
        }
        catch (Exception) { /* logging is best-effort; the access gate already recorded the session */ }
        // The Id is set by the insert above and becomes the key that EndSessionAsync and the
        // pending-end entry use.
        return session.Id;
    }

    public async Task EndSessionAsync(int sessionId, string reason)
    {
        // Best-effort close: the row may be missing; a failure here must not
        // resurrect the official capability.
        try
        {
            var conn = await GetConnectionAsync();
            var session = await conn.FindAsync<AuditorAccessSession>(sessionId);
            // A missing row is treated as already settled.
            if (session is null) return;
            session.EndedAt = _time.NowLocal;
            session.EndReason = reason;
            await conn.UpdateAsync(session);
        }
        catch (Exception) { /* the in-memory clear already removed the official capability */ }
    }

    private async Task<SQLiteAsyncConnection> GetConnectionAsync()
    {
        await _db.InitializeDatabaseAsync();
        return ((DatabaseService)_db).GetDatabaseConnection();
    }
}
