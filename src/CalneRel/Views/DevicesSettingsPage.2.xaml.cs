namespace CalneRel.Views;

public partial class DevicesSettingsPage : SettingsSection
{
}
