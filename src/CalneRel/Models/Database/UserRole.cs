using System;

namespace CalneRel.Models.Database;

/// <summary>
/// Local / session role for POS operators.
/// Stored as string in SQLite (unknown → <see cref="Operator"/>).
/// </summary>
public enum UserRole
{
    /// <summary>
    /// Stored as text, so renaming a member changes how stored rows are read.
    /// </summary>
    Admin,
    Operator,
    Auditor,
    Developer
}

public static class UserRoleExtensions
{
    /// <summary>
    /// Maps stored role string to enum; anything unrecognized is Operator.
    /// </summary>
    public static UserRole ToUserRole(this string? raw)
    {
        // Null, empty or blank values fall back to the least-privileged Operator.
        if (string.IsNullOrWhiteSpace(raw))
            return UserRole.Operator;
        // Case and surrounding spaces are ignored; "Administrator" maps to Admin as well.
        return raw.Trim().ToLowerInvariant() switch
        {
            "admin" or "administrator" => UserRole.Admin,
            "auditor" => UserRole.Auditor,
            _ => UserRole.Operator
        };
    }

    /// <summary>
    /// Developer never comes out of the string mapping and reads as Operator.
    /// </summary>
    public static UserRole RoleEnum(this User user) => user.Role.ToUserRole();
}
