using CommunityToolkit.Maui.Core.Extensions;
using CalneRel.Resources.Strings;

namespace CalneRel.Views;

public partial class FiscalSettingsPage : SettingsSection
{
  async void OnOnboardingClicked ( object sender, EventArgs e )
  {
    // Discard-confirm before navigating away, so changes the user made here
    // but hadn't saved yet are not lost without any warning.
    if (!await ConfirmDiscardAsync())
      return;

    // A registered device with a certificate and no pending activation has nothing to onboard, so
    // the flow is blocked and the unsaved changes stay.
    if (_hasCertificate && !_requiresFiscalActivation)
    {
      await DisplayAlertAsync(AppResources.FiscalDeviceRegisteredTitle, AppResources.FiscalDeviceRegisteredBody, AppResources.OkBtn);
      return;
    }

    // Clearing the flag first keeps leaving the page from asking a second time about the changes
    // already discarded.
    MarkClean();
    await Shell.Current.GoToAsync("//OnboardingPage");
  }
}
