namespace CalneRel.Services;

/// <summary>Change-log action names written by more than one screen or service.</summary>
public static class AuditActions
{
    public const string UserDeactivated = "USER_DEACTIVATED";
}
