namespace CalneRel.Services;

/// <summary>
/// A grantable permission of the per-role matrix (<see cref="RolePolicy"/>). Stored by name in the
/// <c>role_permissions</c> setting, so renaming a member drops saved grants.
/// </summary>
public enum AppPermission
{
    IssueCoupons,
    ReprintCoupons,
    CancelCoupons,
    ReturnCoupons,
    ManageProducts,
    ManageUsers,
    AccessAuditorDashboard,
}
