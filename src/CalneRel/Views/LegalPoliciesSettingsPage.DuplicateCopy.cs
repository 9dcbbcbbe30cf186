/*
 * Shows the signed-in user's legal policy acceptance state on a settings page and lets them open
 * the terms or privacy text. On activation, work runs inside RunBusyAsync and first requires a
 * current user. With a user, RefreshAsync fills fixed version labels, then asks the policy service
 * for a status and the stored acceptance record, and from those picks the status text and
 * acceptance details. The two click handlers show the policy text in an alert with a close button.
 */
using System.Threading.Tasks;
using CalneRel.Core.Legal;
using CalneRel.Resources.Strings;
using CalneRel.Services.Interfaces;
using CalneRel.Services.Legal;
using AppResources = CalneRel.Resources.Strings.AppResources;

namespace CalneRel.Views
{
    public partial class LegalPoliciesSettingsPage : SettingsSection
    {
        /// <summary>
        /// Set in the constructor and read only by RefreshAsync.
        /// </summary>
        private readonly IPolicyAcceptanceService _policy;

        public LegalPoliciesSettingsPage(IAuthenticationService authService, IPolicyAcceptanceService policy)
            : base(authService)
        {
            InitializeComponent();
            _policy = policy;
            // Binds the page to itself, so XAML bindings resolve against its own members.
            BindingContext = this;
        }

        public override async Task OnActivatedAsync()
        {
            await RunBusyAsync(async () =>
            {
                var user = await RequireCurrentUserAsync(true);
                // With no user the refresh is skipped, so the labels keep their earlier text.
                if (user == null) return;
                await RefreshAsync();
            });
        }

        private async void OnViewTermsClicked(object sender, System.EventArgs e)
        {
            await DisplayAlertAsync(
                AppResources.LegalTermsTitle,
                PolicyText.Terms(),
                AppResources.CloseBtn);
        }

        private async void OnViewPrivacyClicked(object sender, System.EventArgs e)
        {
            await DisplayAlertAsync(
                AppResources.LegalPrivacyTitle,
                PolicyText.Privacy(),
                AppResources.CloseBtn);
        }

        private async Task RefreshAsync()
        {
            // The version labels are set before any service call, so they are filled even if a
            // later query throws.
            VersionInfoLabel.Text = string.Format(
                AppResources.LegalVersionFormat,
                "2026-07");
            BundleLabel.Text = "2026-07-legal-002";
            TermsVersionLabel.Text = "2026-07-01";
            PrivacyVersionLabel.Text = "2026-07-02";

            var status = await _policy.GetStatusAsync();
            var accepted = await _policy.GetAcceptedAsync();

            // Needs both a Current status and a record. For example, a Current status with a null
            // record goes to the else branch, shows the pending-acceptance text and hides
            // AcceptedByLabel.
            if (status == PolicyAcceptanceStatus.Current && accepted != null)
            {
                StatusLabel.Text = AppResources.LegalAcceptedStatus;
                AcceptedByLabel.Text = string.Format(
                    AppResources.LegalAcceptedByFormat,
                    accepted.AcceptedByUsername,
                    accepted.AcceptedAtUtc.ToLocalTime(),
                    accepted.AppVersion);
                AcceptedByLabel.IsVisible = true;
            }
            else
            {
                // Only OutdatedBundle gets the new-bundle text. Every other non-accepted status
                // gets the pending-acceptance text.
                StatusLabel.Text = status == PolicyAcceptanceStatus.OutdatedBundle
                    ? AppResources.LegalPendingNewBundle
                    : AppResources.LegalPendingAcceptance;
                // Hiding the label when there is no record stops text from an earlier refresh from
                // staying on screen.
                if (accepted != null)
                {
                    AcceptedByLabel.Text = string.Format(
                        AppResources.LegalLastAcceptanceFormat,
                        accepted.BundleVersion,
                        accepted.AcceptedByUsername,
                        accepted.AcceptedAtUtc.ToLocalTime());
                    AcceptedByLabel.IsVisible = true;
                }
                else
                    AcceptedByLabel.IsVisible = false;
            }
        }
    }
}
