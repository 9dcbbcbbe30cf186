/*
 * Shows the legal policy acceptance state for the signed-in user and opens the terms or privacy
 * text on request. Activation runs inside RunBusyAsync, which needs a current user before
 * RefreshAsync runs. RefreshAsync writes fixed version labels and then queries the policy service
 * twice, once for a status and once for the accepted record. It combines the two results to choose
 * the status message and whether the acceptance line appears. Each button handler shows one policy
 * text in an alert.
 */
using System;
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
        /// Assigned in the constructor and used only when refreshing labels.
        /// </summary>
        private readonly IPolicyAcceptanceService _policy;

        public LegalPoliciesSettingsPage(IAuthenticationService authService, IPolicyAcceptanceService policy)
            : base(authService)
        {
            // Must run before the label fields are used, because it creates them.
            InitializeComponent();
            _policy = policy;
            BindingContext = this;
        }

        public override async Task OnActivatedAsync()
        {
            await RunBusyAsync(async () =>
            {
                var user = await RequireCurrentUserAsync(true);
                // Returns early when no current user is found, so no service query runs.
                if (user == null) return;
                await RefreshAsync();
            });
        }

        private async void OnViewTermsClicked(object sender, EventArgs e)
        {
            await DisplayAlertAsync(
                AppResources.LegalTermsTitle,
                PolicyText.Terms(),
                AppResources.CloseBtn);
        }

        private async void OnViewPrivacyClicked(object sender, EventArgs e)
        {
            await DisplayAlertAsync(
                AppResources.LegalPrivacyTitle,
                PolicyText.Privacy(),
                AppResources.CloseBtn);
        }

        private async Task RefreshAsync()
        {
            VersionInfoLabel.Text = string.Format(
                AppResources.LegalVersionFormat,
                "2026-07");
            // These fixed strings are written on every refresh, whatever status the service
            // reports.
            BundleLabel.Text = "2026-07-legal-002";
            TermsVersionLabel.Text = "2026-07-01";
            PrivacyVersionLabel.Text = "2026-07-02";

            var status = await _policy.GetStatusAsync();
            var accepted = await _policy.GetAcceptedAsync();

            // Both conditions must hold. A Current status without a record falls through to the
            // pending branch.
            if (status == PolicyAcceptanceStatus.Current && accepted != null)
            {
                StatusLabel.Text = AppResources.LegalAcceptedStatus;
                // The accepted line shows the app version, while the last-acceptance line in the
                // other branch shows the bundle version.
                AcceptedByLabel.Text = string.Format(
                    AppResources.LegalAcceptedByFormat,
                    accepted.AcceptedByUsername,
                    accepted.AcceptedAtUtc.ToLocalTime(),
                    accepted.AppVersion);
                AcceptedByLabel.IsVisible = true;
            }
            else
            {
                // OutdatedBundle maps to the new-bundle message, and any other status maps to the
                // pending message.
                StatusLabel.Text = status == PolicyAcceptanceStatus.OutdatedBundle
                    ? AppResources.LegalPendingNewBundle
                    : AppResources.LegalPendingAcceptance;
                if (accepted != null)
                {
                    // Times are stored in UTC and converted to local time for display.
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
