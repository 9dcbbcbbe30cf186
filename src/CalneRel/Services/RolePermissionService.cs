using System.Collections.Generic;
using CalneRel.Models.Database;
using CalneRel.Services.Interfaces;

namespace CalneRel.Services;

/// <summary>
/// Persists and applies the per-role permission matrix. The grants are stored as a
/// setting and each save is written to the audit log with who/what. Admin is never
/// configurable and is excluded from the stored matrix.
/// </summary>
public class RolePermissionService : IRolePermissionService
{
    /// <summary>
    /// The matrix is saved under this setting key; renaming it makes saved grants unreadable, so
    /// the defaults apply again.
    /// </summary>
    private const string SettingKey = "role_permissions";
    private readonly IDatabaseService _db;

    public RolePermissionService(IDatabaseService db) => _db = db;

    /// <summary>
    /// Loads the configured matrix and applies it to <see cref="RolePolicy"/>.
    /// Roles present in storage win; roles missing there fall back to the
    /// built-in defaults. If the configuration is unreadable the defaults are
    /// applied (fail to secure defaults, not open).
    /// </summary>
    public async Task LoadAndApplyAsync()
    {
        try
        {
            // An empty or whitespace setting means nothing has been saved yet, so the built-in
            // defaults apply.
            var raw = await _db.GetSettingAsync(SettingKey);
            if (System.String.IsNullOrWhiteSpace(raw))
            {
                RolePolicy.Configure(RolePolicy.Defaults());
                return;
            }
            // Roles and permissions are stored by enum name, e.g. {"Operator":["IssueCoupons"]},
            // so renaming an enum member drops that entry on load.
            var parsed = System.Text.Json.JsonSerializer
                .Deserialize<Dictionary<string, List<string>>>(raw);
            RolePolicy.Configure(ToGrants(parsed));
        }
        catch (System.Exception)
        {
            // Corrupt setting must never weaken or brick the app.
            RolePolicy.Configure(RolePolicy.Defaults());
        }
    }

    /// <summary>
    /// Saves the matrix (Admin excluded and pinned to full) and re-applies it.
    /// <paramref name="actingUserId"/> is the signed-in admin making the change; the
    /// write is audited so a permission change is attributable (who/when) in the
    /// audit trail.
    /// </summary>
    public async Task SaveAsync(IReadOnlyDictionary<UserRole, HashSet<AppPermission>> grants,
        int? actingUserId)
    {
        // Admin is removed before saving and before applying, so a stored matrix can never carry
        // an Admin entry.
        var dict = grants.Where(kv => kv.Key != UserRole.Admin)
            .ToDictionary(kv => kv.Key.ToString(),
                          kv => kv.Value.Select(p => p.ToString()).ToList());
        var json = System.Text.Json.JsonSerializer.Serialize(dict);

        // The setting is written before the policy is applied, so a failed write leaves the old
        // grants in force.
        await _db.SetSettingAsync(SettingKey, json,
            "Per-role permission grants (Operator/Auditor; Admin always full)");
        RolePolicy.Configure(grants.Where(kv => kv.Key != UserRole.Admin)
            .ToDictionary(kv => kv.Key, kv => new HashSet<AppPermission>(kv.Value)));
        try
        {
            // A null acting user is logged as user id 0.
            await _db.LogActionAsync("Settings", "ROLE_PERMISSIONS_SAVED", SettingKey, null,
                new { Matrix = dict, At = System.DateTime.Now }, actingUserId ?? 0);
        }
        catch (System.Exception)
        {
            // Audit is best-effort; the grant itself is already stored and applied.
        }
    }

    /// <summary>Maps the stored raw matrix onto the allowed universe, ignoring unknown names.</summary>
    private static Dictionary<UserRole, HashSet<AppPermission>> ToGrants(Dictionary<string, List<string>>? raw)
    {
        // Starting from the defaults means a role missing from storage keeps its built-in grants,
        // while a stored role replaces them completely.
        var result = RolePolicy.Defaults();
        if (raw == null) return result;
        foreach (var kv in raw)
        {
            // An Admin key is ignored - Admin always has full access.
            if (!System.Enum.TryParse<UserRole>(kv.Key, true, out var role) || role == UserRole.Admin) continue;
            var set = new HashSet<AppPermission>();
            // Unknown permission names are dropped one at a time; a role whose names are all
            // unknown ends up with an empty set and is granted nothing.
            foreach (var name in kv.Value)
                if (System.Enum.TryParse<AppPermission>(name, true, out var p)) set.Add(p);
            result[role] = set;
        }
        return result;
    }
}
