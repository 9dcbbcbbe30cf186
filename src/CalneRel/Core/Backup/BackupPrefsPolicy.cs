namespace CalneRel.Core.Backup;

/// <summary>
/// The preference keys a backup carries: the business identity and display choices. Device,
/// session, path and credential keys are left out.
/// </summary>
public static class BackupPrefsPolicy
{
    public static readonly IReadOnlyList<string> IncludedKeys = new[]
    {
        "atk.environment",
        "app_language", "app_theme", "notifications_enabled", "coupon_font_family",
        "fiscal_business_name", "fiscal_business_id", "fiscal_pos_id", "fiscal_branch_id",
        "fiscal_unit_name", "fiscal_unit_number", "fiscal_business_unit_code", "fiscal_fiscalization_number",
        "erp_integration_operator", "product_import_profiles",
    };
}
