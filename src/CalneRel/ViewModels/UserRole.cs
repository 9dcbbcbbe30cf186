namespace CalneRel.ViewModels;

/// <summary>
/// Single authority on the (IsAdmin, Role) UI projection. Constructors, template/flyout adapters
/// and authorization must never infer "Developer" from a bare IsAdmin flag; that inference is
/// a silent downgrade.
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Stored role values; Developer being 0 is why a bare IsAdmin flag must not be mapped to it by
    /// default.
    /// </summary>
    Developer = 0,
    Administrator = 1
}
