using System.Collections.Generic;
using CalneRel.Models.Database;

namespace CalneRel.Services;

/// <summary>
/// Single source of truth for permissions (deny by default).
///
/// The Boolean gates (CanIssue*, CanReprint, CanCancel, CanReturn) remain
/// **fail-closed**: they are role-only and a missing user denies.
/// </summary>
public static class RolePolicy
{
    /// <summary>
    /// Effective per-role permission matrix (Admin always full). Defaults to
    /// <see cref="Defaults"/>; replaced via <see cref="Configure"/> from a saved
    /// per-installation configuration (<see cref="RolePermissionService"/>).
    /// </summary>
    private static IReadOnlyDictionary<UserRole, HashSet<AppPermission>> _grants = Defaults();

    /// <summary>Applies the configured per-role grants.</summary>
    public static void Configure(IReadOnlyDictionary<UserRole, HashSet<AppPermission>> grants) =>
        _grants = grants ?? Defaults();

    // ---- Identity ---------------------------------------------------------
    public static bool IsAdmin(User? u)    => u != null && u.RoleEnum() == UserRole.Admin;
    /// <summary>
    /// Each identity check requires a non-null user, so a missing user is never treated as any
    /// role.
    /// </summary>
    public static bool IsAuditor(User? u)  => u != null && u.RoleEnum() == UserRole.Auditor;
    public static bool IsOperator(User? u) => u != null && u.RoleEnum() == UserRole.Operator;

    // ---- Generic ----------------------------------------------------------
    public static bool Has(User? u, AppPermission p)
    {
        if (u == null) return false;
        var r = u.RoleEnum();
        // Admin returns before the matrix is consulted, so no configured grant set can take
        // permissions away from Admin.
        if (r == UserRole.Admin) return true;                       // admin owns everything
        // A role with no entry in the matrix gets nothing, which keeps the check deny by default.
        return _grants.TryGetValue(r, out var allowed) && allowed.Contains(p);
    }

    /// <summary>Effective permission matrix the UI renders and the service persists.</summary>
    public static Dictionary<UserRole, HashSet<AppPermission>> CurrentGrants() =>
        new(_grants.ToDictionary(kv => kv.Key, kv => new HashSet<AppPermission>(kv.Value)));

    /// <summary>
    /// Built-in defaults (Admin omitted - it always has everything). Encoded so
    /// future modules don't accidentally widen anything: exactly 3 roles, no
    /// back door, Auditor RO.
    /// </summary>
    public static Dictionary<UserRole, HashSet<AppPermission>> Defaults() => new()
    {
        [UserRole.Operator] = new()
        {
            AppPermission.IssueCoupons, AppPermission.ReprintCoupons, AppPermission.ReturnCoupons
        },
        [UserRole.Auditor] = new()
        {
            AppPermission.AccessAuditorDashboard   // RO view; nothing else
        }
    };

    /// <summary>Concrete permission checks used by callers.</summary>
    public static bool CanAccessAuditorDashboard(User? u) => Has(u, AppPermission.AccessAuditorDashboard);
    /// <summary>
    /// Every gate goes through Has, so a null user always denies and Admin always passes.
    /// </summary>
    public static bool CanManageProducts(User? u) => Has(u, AppPermission.ManageProducts);
    public static bool CanManageUsers(User? u)    => Has(u, AppPermission.ManageUsers);
    public static bool CanIssueCoupons(User? u)   => Has(u, AppPermission.IssueCoupons);
    public static bool CanReprintCoupons(User? u) => Has(u, AppPermission.ReprintCoupons);
    public static bool CanCancelCoupons(User? u)  => Has(u, AppPermission.CancelCoupons);
    public static bool CanReturnCoupons(User? u)  => Has(u, AppPermission.ReturnCoupons);
}
