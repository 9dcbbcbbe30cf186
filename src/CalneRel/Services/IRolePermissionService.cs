/*
 * Loads and applies role permissions, and saves a grant set per role with an optional acting user.
 */
using CalneRel.Models.Database;

namespace CalneRel.Services;

public interface IRolePermissionService
{
    Task LoadAndApplyAsync();
    Task SaveAsync(IReadOnlyDictionary<UserRole, HashSet<AppPermission>> grants, int? actingUserId);
}
