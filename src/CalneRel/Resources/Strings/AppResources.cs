namespace CalneRel.Resources.Strings {

public static partial class AppResources {

    /// <summary>
    /// Looks up a localized string similar to Istorik dhe Progres.
    /// </summary>
    public static global::System.String ArchivePageSubtitle {
        // Each getter reads the key from the resource manager for resourceCulture, so text follows
        // the active UI culture unless resourceCulture is set.
        get {
            // GetString returns null if the key is absent in every culture, so a renamed key
            // yields null rather than an exception.
            return global::CalneRel.Resources.Strings.AppResources.ResourceManager.GetString("ArchivePageSubtitle", resourceCulture);
        }
    }

    /// <summary>
    /// Looks up a localized string similar to Eksporti Arkivin.
    /// </summary>
    public static global::System.String ExportArchiveBtn {
        // The key string must match the property name and the entry in the resource file.
        get {
            return global::CalneRel.Resources.Strings.AppResources.ResourceManager.GetString("ExportArchiveBtn", resourceCulture);
        }
    }

    /// <summary>
    /// Looks up a localized string similar to Eksporti QR te inventarit.
    /// </summary>
    public static global::System.String ExportInventoryQrBtn {
        get {
            return global::CalneRel.Resources.Strings.AppResources.ResourceManager.GetString("ExportInventoryQrBtn", resourceCulture);
        }
    }

    /// <summary>
    /// Looks up a localized string similar to Eksporti Vërtetimet e Mirëmbajtjes.
    /// </summary>
    public static global::System.String ExportMaintenanceBtn {
        get {
            return global::CalneRel.Resources.Strings.AppResources.ResourceManager.GetString("ExportMaintenanceBtn", resourceCulture);
        }
    }

    /// <summary>
    /// Looks up a localized string similar to Eksporto QR rekurzive.
    /// </summary>
    public static global::System.String ExportRecursiveQrBtn {
        get {
            return global::CalneRel.Resources.Strings.AppResources.ResourceManager.GetString("ExportRecursiveQrBtn", resourceCulture);
        }
    }

    /// <summary>
    /// Looks up a localized string similar to Blloku funksional u arkivua dhe u largua nga operimi aktiv.
    /// </summary>
    public static global::System.String FunctionalBlockArchived {
        // The summary shows the default-culture text; other cultures may differ.
        get {
            return global::CalneRel.Resources.Strings.AppResources.ResourceManager.GetString("FunctionalBlockArchived", resourceCulture);
        }
    }
}
}
